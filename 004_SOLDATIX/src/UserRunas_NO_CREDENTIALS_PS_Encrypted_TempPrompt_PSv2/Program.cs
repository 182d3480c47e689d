/*
 * Reads named command-line options, requires a user name, a password and a script path, and then
 * builds exactly one of four runner objects to run the script as that user. Whether the PowerShell
 * runners are used depends on the PSV2 option or the detected PowerShell version. Whether a timed
 * (async) or untimed runner is used depends on the Timeout option. If anything required is
 * missing, it prints usage and creates no runner.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Diagnostics;
using System.Security.Principal;
using System.Security.AccessControl;

namespace UserRunas
{
	class Program
	{
		static void Main(string[] args)
		{
			new RunProgram(args);
		}

		internal class RunProgram
		{
			/// <summary>
			/// Only one of these four runners is ever assigned per run; the others stay null.
			/// </summary>
			private CUserRunasPS m_UserRunasPS;
			private CUserRunasPSAsync m_UserRunasPSAsync;
			private CUserRunasPSPowerShell m_UserRunasPSPowerShell;
			private CUserRunasPSPowerShellAsync m_UserRunasPSPowerShellAsync;
			private CArguments _cmdArgs;
			private string m_Username;
			private string m_Password;
			private string m_Filepath;
			private string m_Timeout;
			private string m_DisplayDebugMessages;
			private string m_PsV2;
			private bool bDisplayDebugMessages = false;
			private bool bPsV2 = false;

			public RunProgram(string[] args)
			{
				CFunctions.GetPowerShellVersion(bDisplayDebugMessages);

				_cmdArgs = new CArguments(args);

				if (_cmdArgs["Username"] != null)
				{
					m_Username = _cmdArgs["Username"];
				}
				else
				{
					System.Console.WriteLine("Parameter -Username not defined");
				}
				if (_cmdArgs["Password"] != null)
				{
					m_Password = _cmdArgs["Password"];
				}
				else
				{
					System.Console.WriteLine("Parameter -Password not defined");
				}
				if (_cmdArgs["File"] != null)
				{
					m_Filepath = _cmdArgs["File"];
				}
				else
				{
					System.Console.WriteLine("Parameter -File not defined");
				}
				if (_cmdArgs["PSV2"] != null)
				{
					m_PsV2 = _cmdArgs["PSV2"];
				}
				if (_cmdArgs["Timeout"] != null)
				{
					m_Timeout = _cmdArgs["Timeout"];
				}
				if (_cmdArgs["Debug"] != null)
				{
					m_DisplayDebugMessages = _cmdArgs["Debug"].ToLower();
				}
				// Debug is lower-cased first, so "TRUE" or "True" also turns debug output on.
				if ((m_DisplayDebugMessages != null) && (m_DisplayDebugMessages == "true"))
				{
					bDisplayDebugMessages = true;
				}
				// Unlike Debug, PSV2 is compared case-sensitively, so "True" here falls through to
				// version detection; any detected version above 1.0 also selects the PowerShell
				// runners.
				if ((m_PsV2 != null) && (m_PsV2 == "true"))
				{
					bPsV2 = true;
				}
				else if (CFunctions.GetPowerShellVersion(bDisplayDebugMessages) > 1.0f)
				{
					bPsV2 = true;
				}
				// The literal value "true" counts as missing, like null. A per-option message may
				// already have been printed above this usage text.
				if (((m_Username == null) || (m_Username == "true")) || ((m_Password == null) || (m_Password == "true")) || ((m_Filepath == null) || (m_Filepath == "true")))
				{
					System.Console.Write("Help: {0} ", Environment.CommandLine.Split(' ')[0]);
					System.Console.WriteLine("-Username \"Domain\\User\" -Password \"password\" -File \"PowerShellScript.ps1\" [-Debug] [-Timeout number]");
					return;
				}
				// A missing Timeout, or the value "true", uses the default of
				// PS_REPORT_MAX_TIMEOUT.
				if ((m_Timeout == null) || (m_Timeout == "true"))
				{
					if (bPsV2)
						m_UserRunasPSPowerShellAsync = new CUserRunasPSPowerShellAsync(m_Username, m_Password, m_Filepath, bDisplayDebugMessages, SConstants.PS_REPORT_MAX_TIMEOUT);
					else
						m_UserRunasPSAsync = new CUserRunasPSAsync(m_Username, m_Password, m_Filepath, bDisplayDebugMessages, SConstants.PS_REPORT_MAX_TIMEOUT);
				}
				else
				{
					int timeout = -1;
					// Non-numeric text such as "abc" also falls back to the default timeout.
					if (!int.TryParse(m_Timeout, out timeout))
					{
						if (bPsV2)
							m_UserRunasPSPowerShellAsync = new CUserRunasPSPowerShellAsync(m_Username, m_Password, m_Filepath, bDisplayDebugMessages, SConstants.PS_REPORT_MAX_TIMEOUT);
						else
							m_UserRunasPSAsync = new CUserRunasPSAsync(m_Username, m_Password, m_Filepath, bDisplayDebugMessages, SConstants.PS_REPORT_MAX_TIMEOUT);
					}
					else
					{
						// Values 1 to 9998 are passed through, so "120" gives a timed runner with
						// 120. Zero, negatives and 9999 or more select the untimed runners
						// instead.
						if ((timeout > 0) && (timeout < 9999))
						{
							if (bPsV2)
								m_UserRunasPSPowerShellAsync = new CUserRunasPSPowerShellAsync(m_Username, m_Password, m_Filepath, bDisplayDebugMessages, timeout);
							else
								m_UserRunasPSAsync = new CUserRunasPSAsync(m_Username, m_Password, m_Filepath, bDisplayDebugMessages, timeout);
						}
						else
						{
							if (bPsV2)
								m_UserRunasPSPowerShell = new CUserRunasPSPowerShell(m_Username, m_Password, m_Filepath, bDisplayDebugMessages);
							else
								m_UserRunasPS = new CUserRunasPS(m_Username, m_Password, m_Filepath, bDisplayDebugMessages);
						}
					}
				}
			}

			~RunProgram()
			{
				m_UserRunasPS = null;
				m_UserRunasPSAsync = null;
				m_UserRunasPSPowerShell = null;
				m_UserRunasPSPowerShellAsync = null;
			}
		}
	}

	public struct SConstants
	{
		/// <summary>
		/// Default timeout handed to the async runners whenever no usable Timeout value was
		/// supplied.
		/// </summary>
		public const int PS_REPORT_MAX_TIMEOUT = 3600;

		public const string PS_REPORT_ERROR = "[REPORT_ERROR]";
	}
}
