using System;
using System.Text;

namespace NAudio.Wave
{
    /// <summary>Chunk to be written after RiffChunk if we want to write a INFO-LIST</summary>
    public class InfoChunk{
        #region Members
        /// <summary>Chunk four letter identifier</summary>
        private int m_identifier;

        /// <summary>Length of the complete info chunk </summary>
        private int m_length; 

        /// <summary>String that holds one or more info chunks (e.g. IARTMy Artist) </summary>
        private string m_info;

        /// <summary>String with UTF-8 encoding to set info chunk data </summary>
        private byte[] m_data;
        #endregion
        
        #region Constructors
        /// <summary>Standard constructor </summary>
        /// <param name="info">The string that is processed in the InfoChunk constructor, should follow the form of IART&lt;title>IPRD&lt;product>ICMT&lt;comment></param>
        public InfoChunk(string info){
            // The identifier is built from "data", not "LIST" or "INFO", and the byte length is
            // not padded to an even count here.
            this.m_identifier = WaveInterop.mmioStringToFOURCC("data", 0);
            // Throws ArgumentNullException on null info. The length counts UTF-8 bytes, not
            // characters, so "é" adds 2.
            this.m_data = Encoding.UTF8.GetBytes(info);
            this.m_length = m_data.Length;
            this.m_info = info;
            
        }
        #endregion

        #region Functions
        /// <summary>Function for obtaining the UTF-8-encoded data </summary>
        /// <returns>Array of bytes with data </returns>
        public byte[] GetData()
        {
            // Returns the stored array itself, so changes by the caller alter this chunk's data,
            // while m_length stays as set.
            return this.m_data;
        }
        
        /// <summary>Function for obtaining the original text data </summary>
        /// <returns>Set of concatenated info tags </returns>
        public string GetInfo()
        {
            // Returns the text exactly as passed in; tags are never parsed or checked.
            return this.m_info;
        }
        #endregion
    }

}
