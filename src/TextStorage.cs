/*
 * Holds one string either in memory or in a temporary file, chosen by storage mode and text
 * length. In Undefined mode, text over 20,480 characters goes to disk and shorter text stays in
 * memory. HDD mode writes to disk and Memory mode keeps text in memory. Failed file access falls
 * back to memory. Dispose or the finalizer closes the stream and deletes the file.
 */
using System;
using System.IO;
using System.Text;

namespace Quest.DataCompare.PL
{
	public class TextStorage : IDisposable
	{
		public TextStorage()
		{
			Init(null, StorageLocation.Undefined);
		}

		public TextStorage(StorageLocation TypeOfStorage)
		{
			Init(null, TypeOfStorage);
		}

		public TextStorage(string Path)
		{
			Init(Path, StorageLocation.HDD);
		}

		~TextStorage()
		{
			if (m_FileStream != null)
			{
				m_FileStream.Close();
			}
			if (m_sPath != null)
			{
				File.Delete(m_sPath);
			}
		}

		/// <summary>
		/// Text
		/// </summary>
		public string Text
		{
			get 
			{
				// The null flag is checked first, so a stored null is told apart from text kept on
				// disk.
				if (m_bIsNull) return null;
				if (m_sMemoryText != null) return m_sMemoryText;
				return LoadText();
			}
			set
			{
				m_bIsNull = (value == null);
				// Dropping the old memory copy first keeps a newly saved file from being shadowed
				// by earlier text.
				m_sMemoryText = null;

				if (!m_bIsNull)
				{
					switch (m_StorageType)
					{
						case StorageLocation.Undefined:
							if (value.Length > m_nSizeLimitForMemory) 
							{
								SaveText(value);
							}
							else
							{
								m_sMemoryText = value;
							}
							break;
						case StorageLocation.HDD:
							SaveText(value);
							break;
						case StorageLocation.Memory:
							m_sMemoryText = value;
							break;
					}
				}
			}
		}

		private void Init(string sPath, StorageLocation TypeOfStorage)
		{
			if (sPath == null)
			{
				// Without a path, a unique name is built as the temp folder plus "SC_", a new GUID
				// and ".tmp".
				m_sPath = Path.GetTempPath();
				m_sPath += "SC_" + Guid.NewGuid().ToString() + ".tmp";
			}
			else
			{
				m_sPath = sPath;
			}

			m_StorageType = TypeOfStorage;
			if (m_StorageType == StorageLocation.HDD)
			{
				try
				{
					m_FileStream = 
						new FileStream(m_sPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
				}
				catch
				{
					// If the file cannot be created, HDD mode degrades to Memory so later values
					// stay in memory.
					m_StorageType = StorageLocation.Memory;
				}
			}


		}

		private string LoadText()
		{
			if (m_sMemoryText != null) return m_sMemoryText;
			
			try
			{
				if (m_FileStream != null)
				{
					m_FileStream.Close();
				}

				m_FileStream = 
					new FileStream(m_sPath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None);
			
				// Reads with the same UTF-16 encoding that SaveText uses to write.
				StreamReader sr = new StreamReader(m_FileStream, System.Text.Encoding.Unicode);
				string sRez = sr.ReadToEnd();

				sr.Close();
				return sRez;
			}
			catch
			{
				// Any read failure returns this fixed placeholder string instead of throwing.
				return "<!-- IO Error. Can not read string. -->";
			}
		}

		private void SaveText(string sValue)
		{
			m_sMemoryText = null;

			try
			{
				if (m_FileStream != null)
				{
					m_FileStream.Close();
				}

				m_FileStream = 
					new FileStream(m_sPath, FileMode.Create, FileAccess.Write, FileShare.None);
			
				StreamWriter sw = new StreamWriter(m_FileStream, Encoding.Unicode);
				
				sw.Write(sValue);
				sw.Close();
			}
			catch
			{
				// If writing fails, the text is kept in memory so that Text still returns it.
				m_sMemoryText = sValue;
			}
		}

		private StorageLocation m_StorageType = StorageLocation.Undefined;
		private string m_sPath = null;
		private FileStream m_FileStream = null;
		private string m_sMemoryText = null;
		private bool m_bIsNull = true;

		// Length for string (if it is more than our limit we shoud use HDD for storage)
		private static readonly int m_nSizeLimitForMemory = 1024 * 20;

		#region IDisposable Members

		public void Dispose()
		{
			if (m_FileStream != null)
			{
				m_FileStream.Close();
			}
			if (m_sPath != null)
			{
				File.Delete(m_sPath);
			}
			m_FileStream = null;
			// Clearing the path and stream makes a later finalizer run skip closing and deleting.
			m_sPath = null;
			m_sMemoryText = null;
			m_bIsNull = true;
		}

		#endregion
	}
}
