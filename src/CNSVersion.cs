using System;
using System.Text.RegularExpressions;

namespace Quest.DataCompare.PL
{
	/// <summary>
	/// Schema compare version info
	/// </summary>
    public class CNSVersion
    {
        int m_nVersionMajor;
        int m_nVersionMinor;
        int m_nVersionBuildNumber;
        string m_sValue = "0.0.00-xxxxxxx";

        /// <summary>
        /// Default ctor
        /// </summary>
        public CNSVersion() { }
        /// <summary>
        /// Ctor gets string argument
        /// </summary>
        public CNSVersion(string version) {
			Value = version;
		}

		/// <summary>
		/// Get/set version string value. 
		/// </summary>
        public string Value {
            get { return m_sValue; }
            set {
                m_sValue = value;
                // The components are reset first so that a shorter version string does not keep
                // the numbers left over from an earlier value.
                this.m_nVersionMajor = 0;
                this.m_nVersionMinor = 0;
                this.m_nVersionBuildNumber = 0;

				// Major is required and minor and build are optional, so "7" gives 7.0.0 and "7.2"
				// gives 7.2.0. Only a leading match is needed, so any trailing text such as
				// "-xxxxxxx" is ignored.
				Match match	= Regex.Match(m_sValue, @"\A *(?<major>[\d]+)( *\. *(?<minor>[\d]+)( *\. *(?<build>[\d]+)){0,1}){0,1}", RegexOptions.Compiled | RegexOptions.Singleline);

				if (match.Success) {
					if (match.Groups["major"].Success) {
						this.m_nVersionMajor = Convert.ToInt32(match.Groups["major"].Value);
						if (match.Groups["minor"].Success) {
							this.m_nVersionMinor = Convert.ToInt32(match.Groups["minor"].Value);
							if (match.Groups["build"].Success) {
								this.m_nVersionBuildNumber = Convert.ToInt32(match.Groups["build"].Value);
							}
						}
					}
				}
				else if (m_sValue.Trim() != String.Empty) {
					throw new ApplicationException("Wrong version format.");
				}
            }
        }

		/// <summary>
		/// Get version major number
		/// </summary>
        public int Major {
            get {
                return m_nVersionMajor;
            }
        }

		/// <summary>
		/// Get version minor number
		/// </summary>
        public int Minor {
            get {
                return m_nVersionMinor;
            }            
        }

		/// <summary>
		/// Get version build number
		/// </summary>
        public int BuildNumber {
            get {
                return m_nVersionBuildNumber;
            }            
        }

		/// <summary>
		/// Compare with another version
		/// </summary>
		/// <param name="version">Version to compare</param>
		public virtual int CompareTo(CNSVersion version) {
					// A null version sorts below every real version, so comparing against it gives
					// the largest positive result.
					if(version == null)
						return Int32.MaxValue;
					// Components are compared in order of significance, so 2.0.0 is greater than
					// 1.9.99.
					if(this.m_nVersionMajor.CompareTo(version.Major) != 0)
						return this.m_nVersionMajor.CompareTo(version.Major);
					if(this.m_nVersionMinor.CompareTo(version.Minor) != 0)
						return this.m_nVersionMinor.CompareTo(version.Minor);
					return this.m_nVersionBuildNumber.CompareTo(version.BuildNumber);
				}

		/// <summary>
		/// Compare with a version given as string
		/// </summary>
		/// <returns>An integer value that indicates the relative order of the versions.</returns>
		public virtual int CompareTo(string version) {
			if(version == null)
				return Int32.MaxValue;
			CNSVersion v = new CNSVersion(version);
			return CompareTo(v);
		}

		/// <summary>
		/// Static method to compare source and target versions
		/// </summary>
		/// <returns>An integer value that indicates the relative order of the objects being compared.</returns>
		public static int Compare(string versionSource, string versionTarget) {
			// A null source string is not rejected here; it is passed to the Value setter.
			CNSVersion source = new CNSVersion(versionSource);
			return source.CompareTo(versionTarget);
		}
	
		/// <summary>
		/// Get string value of version for return
		/// </summary>
		/// <returns>Version string value</returns>
		public override string ToString()
		{
			return this.Value;
		}
    }
}
