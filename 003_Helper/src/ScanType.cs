using AvSrvEngine;
using System;
using System.Collections.Generic;
using System.IO;

namespace Helper
{
	/// <summary>
	/// Hold the scan settings
	/// </summary>
	public class ScanType
	{
		private List<string> m_folders;
		private ScanTypes m_scanType;

		/// <summary>
		/// Construtor
		/// </summary>
		public ScanType()
		{
			Folders = new List<string>();
		}

		/// <summary>
		/// Creates a ScanType determined by Type. 
		/// <para>The QuickScan sets to scan only known vulnerable folders.</para>
		/// <para>The FullScan sets to scan all drives.</para>
		/// </summary>
		/// <param name="scanType">The type of the scan</param>
		public ScanType(ScanTypes scanType) : this()
		{
			this.SetScanData(scanType, Guid.Empty);
		}

		/// <summary>
		/// Creates a ScanType determined by Type. 
		/// <para>The QuickScan sets to scan only known vulnerable folders.</para>
		/// <para>The FullScan sets to scan all drives.</para>
		/// </summary>
		/// <param name="scanType">The type of the scan</param>
		/// <param name="guid">a guid which determines what configured file scan list is use</param>
		public ScanType(ScanTypes scanType, Guid guid) : this()
		{
			this.SetScanData(scanType, guid);
		}

		/// <summary>
		/// The list of folders settings to scan current scan type.
		/// </summary>
		public List<string> Folders
		{
			get
			{
				return this.m_folders;
			}
			set
			{
				this.m_folders = value;
			}
		}

		/// <summary>
		/// Scan settings to perform.
		/// </summary>
		public ScanTypes ScanToPerform
		{
			get
			{
				return this.m_scanType;
			}
			set
			{
				this.m_scanType = value;
			}
		}

		/// <summary>
		/// Set the scan folders data
		/// </summary>
		private void SetScanData(ScanTypes scanType, Guid guid)
		{
			Folders.Clear();

			switch (scanType)
			{
				case ScanTypes.FullScan:
					{
						this.GetDrives(null);
						break;
					}
				case ScanTypes.QuickScan:
					{
						//Specific folders that we do want to check
						if (Environment.OSVersion.Version.Major >= 6)
						{
							// Major version 6 or higher uses the known-folder Downloads path.
							// Older systems use Downloads under the Personal folder.
							Folders.Add(SpecialFolders.GetPath(SpecialFolder.Downloads));
							Folders.Add(SpecialFolders.GetPath(SpecialFolder.Desktop));
						}
						else
						{
							Folders.Add(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
							Folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Downloads"));
						}

						//The temporary folder path has been set as known vulnerable folders.
						Folders.Add(Path.GetTempPath());

						//Add the scan list file on each available drive
						this.GetDrives("DefaultScanList.txt");
						break;
					}
				case ScanTypes.CustomScan:
					{
						// Guid.Empty selects the shared list file. Any other guid selects its own
						// file, named by the scheduler prefix followed by the guid text.
						var fileToOpen = guid == Guid.Empty ? Helper.ScanFolderListFile : Helper.ScanFolderListFileSchedulerPrefix + guid.ToString();

						this.SetScanData(fileToOpen);
						break;
					}
			}
			
			// This is set after the folders for every value, so an unrecognised type is still
			// recorded, with an empty Folders.
			this.ScanToPerform = scanType;
		}

		/// <summary>
		/// Set scan data from file
		/// </summary>
		/// <param name="fileName">the file name</param>
		private void SetScanData(string fileName)
		{
			if (File.Exists(fileName))
			{
				using (TextReader reader = new StreamReader(fileName))
				{
					string line;
					while ((line = reader.ReadLine()) != null)
					{
						if (line.Contains("*"))
						{
							// Everything from the first '*' onward is dropped, so "D:\Data\*.doc"
							// becomes "D:\Data\". Lines naming no existing folder are skipped and
							// duplicates are kept. A missing list file leaves Folders empty.
							line = line.Remove(line.IndexOf('*'));
						}
						if (Directory.Exists(line))
						{
							Folders.Add(line);
						}
					}
				}
			}
		}

		/// <summary>
		/// Get all available drives 
		/// </summary>
		private void GetDrives(string fileName)
		{
			foreach (DriveInfo info in DriveInfo.GetDrives())
			{
				//check if the disk is ready, and get all non-cd drive types to scan (fixed or usb drive)
				if (info.IsReady && info.DriveType != DriveType.CDRom && info.DriveType != DriveType.Network)
				{
					//in case of external drive and the setting overrides it..
					if (info.DriveType == DriveType.Removable && !Global.Settings.ScanRemovableDrives)
					{
						// Removable drives are left out when Global.Settings.ScanRemovableDrives
						// is false, as read when this ScanType is built.
						continue;
					}

					// info.Name already ends in a backslash. With a file name the entry is, for
					// example, "C:\/DefaultScanList.txt". With null it is just "C:\".
					Folders.Add(info.Name + ((fileName == null) ? string.Empty : @"/" + fileName));
				}	
			}
		}

		/// <summary>
		/// Convert a type of scan (in the form of string) to enumeration ScanTypes
		/// </summary>
		/// <param name="typeStr">The scan type in string</param>
		/// <returns>A enumeration of ScanTypes</returns>
		public static ScanTypes StringToTypeOfScan(string typeStr)
		{
			// The accepted words are "Quick", "FullScan" and "Custom", in any case. "Full",
			// "QuickScan" or null return Unknown.
			if (string.Equals(typeStr, "Quick", StringComparison.InvariantCultureIgnoreCase))
			{
				return ScanTypes.QuickScan;
			}
			else if (string.Equals(typeStr, "FullScan", StringComparison.InvariantCultureIgnoreCase))
			{
				return ScanTypes.FullScan;
			}
			else if (string.Equals(typeStr, "Custom", StringComparison.InvariantCultureIgnoreCase))
			{
				return ScanTypes.CustomScan;
			}
			return ScanTypes.Unknown;
		}
	}
}
