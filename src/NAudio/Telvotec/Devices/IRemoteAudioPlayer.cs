using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CommonLibrary.Protocol;

namespace NAudio.Telvotec.Devices
{
    /// <summary>
    /// defines contract for an audio player that can play audio files located on a remote system
    /// </summary>
    public interface IRemoteAudioPlayer : IAudioPlayer, INotifyPropertyChanged
    {
        /// <summary>
        /// gets the collection of audio files in the remote file system
        /// </summary>
        ReadOnlyCollection<AudioFileInfoType> RemoteAudioFiles { get; }

        /// <summary>
        /// gets a value indicating if the audio player is playing
        /// </summary>
        bool RemotePlaybackActive { get; }

        /// <summary>
        /// gets a value indicating the status of the file transfer
        /// </summary>
        FileTransferStatusType FileTransferStatus { get; }

        /// <summary>
        /// plays a remote audio file
        /// </summary>
        /// <param name="fileName">the name of the remote file to play</param>
        /// <param name="setVolume">a value indicating whether or not to set the audio volume</param>
        /// <param name="volumePercentage">the volume percentage to set for the play operation</param>
        /// <param name="setRepeat">a value indicating whether to set the repeat flag</param>
        /// <param name="repeat">a value indicating the repeat state</param>
        void PlayRemoteFile(string fileName, bool setVolume = false, int volumePercentage = 0, bool setRepeat = false, bool repeat = false);

        /// <summary>
        /// copies a file from the local file system to the remote file system and adds the file to the list of RemoteAudioFiles
        /// </summary>
        /// <param name="localFilePath">the local file name, including the path</param>
        /// <param name="description">the file description</param>
        void AddRemoteAudioFile(string localFilePath, string description = "");

        /// <summary>
        /// removes a file from the list of RemoteAudioFiles and from the remote file system
        /// </summary>
        /// <param name="remoteFileName">the remote file to remove from the file system</param>
        void RemoveRemoteAudioFile(string remoteFileName);

        /// <summary>
        /// sets the file description for the specified audio file
        /// </summary>
        /// <param name="remoteFileName">the audio file</param>
        /// <param name="description">the description to set for the audio file</param>
        void SetAudioFileDescription(string remoteFileName, string description);
    }
}
