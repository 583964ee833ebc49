/*
 * Checks AudioFilePlaybackStatusType round trips through XML and through a Hashtable, and its
 * Equals, Clone and GetDifferences. Status builds a value from a file name, a fixed description, a
 * progress and a duration.
 */
using System.Collections;
using NAudio.Telvotec.AudioIo;
using NAudio.Telvotec.Devices;
using Xunit;

namespace NAudio.Telvotec.Tests
{
    public class PlaybackStatusTests
    {
        private static AudioFilePlaybackStatusType Status(string file, int progress, int duration)
        {
            return new AudioFilePlaybackStatusType(new AudioFileInfoType { FileName = file, Description = "hold" }, progress, duration);
        }

        [Fact]
        public void XmlAndHashtableRoundTrips()
        {
            AudioFilePlaybackStatusType status = Status("music.wav", 40, 180);
            string xml = TestAudio.WriteXml(status, AudioFilePlaybackStatusType.XML_AudioFilePlaybackStatus);
            AudioFilePlaybackStatusType read = new AudioFilePlaybackStatusType();
            TestAudio.ReadXml(read, xml);
            Assert.Equal(status, read);
            Assert.Equal("music.wav", read.AudioFileInfo.FileName);

            // as it comes back from JSON: numbers as double
            Hashtable table = status.ToHashtable();
            // The numbers are replaced with doubles, as a JSON reader would give them.
            // FromHashtable must accept these and still compare equal to the int-built original.
            table["Progress"] = 40.0;
            table["Duration"] = 180.0;
            AudioFilePlaybackStatusType fromTable = new AudioFilePlaybackStatusType();
            fromTable.FromHashtable(table);
            Assert.True(status.Equals(fromTable));
        }

        [Fact]
        public void DifferencesEqualityAndClone()
        {
            AudioFilePlaybackStatusType status = Status("music.wav", 40, 180);
            AudioFilePlaybackStatusType clone = status.Clone();
            Assert.True(clone.Equals(status));
            // Clone shares the same AudioFileInfo object rather than copying it.
            Assert.Same(status.AudioFileInfo, clone.AudioFileInfo);
            Assert.Empty(status.GetDifferences(clone));

            // After one field changes, Equals fails and GetDifferences returns just that key with
            // the caller's value.
            clone.Progress = 41;
            Assert.False(clone.Equals(status));
            Hashtable differences = clone.GetDifferences(status);
            Assert.Equal(41, differences["Progress"]);
            Assert.Single(differences);

            // A different file name shows up under "AudioFile" as a nested Hashtable holding the
            // new FileName.
            Hashtable fileDifferences = Status("other.wav", 40, 180).GetDifferences(status);
            Assert.Equal("other.wav", ((Hashtable)fileDifferences["AudioFile"])["FileName"]);
            // Compared with null, all three top-level entries count as differences. Equals with an
            // unrelated type returns false.
            Assert.Equal(3, status.GetDifferences(null).Count);
            Assert.False(status.Equals((object)"music.wav"));
        }
    }
}
