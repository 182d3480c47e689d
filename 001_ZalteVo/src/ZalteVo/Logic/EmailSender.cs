/*
 * Sends one HTML email through the IPWorks Htmlmailer component, using SMTP settings read from a
 * text file of bracketed tokens. L720_SendEmail_HTML calls L710_ParseEmailDetailsFile. That method
 * finds the root folder through a registry value, reads the file byte by byte, and passes its text
 * to C770_PartialParse through the static G_sPartialBuffer. The tokens come back in the static
 * G_lstTokens and are read as key/value pairs into an EmailDetails, with encoded user names and
 * passwords turned back into text by L740_DecodePassword. Each method reports failure through a
 * bool return and log entries rather than by throwing. Because the buffer and token list are
 * shared statics, they must be loaded before the parse and read straight after it.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using ZalteVo.Models;
using nsoftware.IPWorks;

namespace ZalteVo.Logic
{
    // **************************************************
    public class EmailDetails
    {
        public uint uEmailType;
        /// <summary>
        /// Filled from the SMTP_HOST token after trimming; a blank value leaves it unset, and L720
        /// passes whatever is here to Htmlmailer.MailServer.
        /// </summary>
        public string sSMTPHost;
        /// <summary>
        /// Stays 0 unless SMTP_PORT parses; L720 treats 0 as "use the component's default port".
        /// </summary>
        public uint uSMTPPort;
        public string sSMTPMailServer;
        /// <summary>
        /// Matched case-insensitively in L720 against None, User Password, NTLM and Kerberos; any
        /// other non-empty text selects no mechanism.
        /// </summary>
        public string sSMTPAuthMode;
        /// <summary>
        /// Set from SMTP_SSL_STARTUP_MODE; L720 maps None, Automatic, Implicit or Explicit,
        /// ignoring case, and leaves the component default for any other text.
        /// </summary>
        public string sSMTPSSLMode;
        /// <summary>
        /// The encoded forms are stored exactly as read from the file; the matching Decrypted field
        /// holds what L740_DecodePassword makes of them.
        /// </summary>
        public string sEncryptedSMTPUserID;
        /// <summary>
        /// Set either by decoding SMTP_USER_NAME or directly from SMTP_USER_NAME_PLAIN_TEXT, so
        /// whichever of the two tokens comes later in the file wins. A non-empty value is what
        /// makes L720 send credentials.
        /// </summary>
        public string sDecryptedSMTPUserID;
        public string sEncryptedSMTPPassword;
        /// <summary>
        /// Same rule as the user ID: SMTP_PASSWORD decoded or SMTP_PASSWORD_PLAIN_TEXT, with the
        /// later token in the file winning.
        /// </summary>
        public string sDecryptedSMTPPassword;
        public string sPlainTextSMTPPassword;
        /// <summary>
        /// True only when the USE_AUTHENTICATION value is YES, ignoring case and surrounding
        /// spaces; any other value, including an empty one, gives false.
        /// </summary>
        public bool bSMTPUseLogonAuthentication;
        /// <summary>
        /// Becomes the From header of every message, in place of anything the caller supplies.
        /// </summary>
        public string sSMTPFrom;
    }
    // **************************************************
    public static class EmailSender
    {
        // Declarations
        public static string G_sPartialBuffer = "";
        /// <summary>
        /// Shared between L710 and C770: L710 replaces the list and loads G_sPartialBuffer, then
        /// C770 appends tokens here. Being static, it is the same list for every caller in the
        /// process.
        /// </summary>
        public static List<string> G_lstTokens = new List<string>();
        /// <summary>
        /// At 1, the path echo in C760 (needs 3) and the token dump in C770 (needs 2) are switched
        /// off.
        /// </summary>
        public static int G_iDebugLevel = 1;

        public const string EMAIL_DETAILS_FILE_NAME = "EMAIL_DETAILS.TXT";
        public const string TEST_EMAIL_DETAILS_FILE_NAME = "TEST_EMAIL_DETAILS.TXT";
        public const string EMAIL_TYPE_MAPI = @"MAPI";
        public const string EMAIL_TYPE_SMTP = @"SMTP";
        public const uint EMAIL_TYPE_MAPI_1 = 1;
        public const uint EMAIL_TYPE_SMTP_2 = 2;

        public const uint MINIMUM_RESPONSE_TIMEOUT_SECONDS_5 = 5;
        public const uint MAXIMUM_RESPONSE_TIMEOUT_SECONDS_60 = 60;
        public const uint DEFAULT_RESPONSE_TIMEOUT_SECONDS_10 = 10;

        public const string TOKEN_NAME_SMTP_HOST = @"SMTP_HOST";
        public const string TOKEN_NAME_SMTP_PORT = @"SMTP_PORT";
        public const string TOKEN_NAME_SMTP_USER_NAME = @"SMTP_USER_NAME";
        public const string TOKEN_NAME_SMTP_USER_NAME_PLAIN_TEXT = @"SMTP_USER_NAME_PLAIN_TEXT";
        public const string TOKEN_NAME_SMTP_PASSWORD_PLAIN_TEXT = @"SMTP_PASSWORD_PLAIN_TEXT";
        public const string TOKEN_NAME_SMTP_PASSWORD = @"SMTP_PASSWORD";
        public const string TOKEN_NAME_SMTP_FROM_ADDRESS = @"SMTP_FROM_ADDRESS";
        public const string TOKEN_NAME_SMTP_USE_AUTHENTICATION = @"USE_AUTHENTICATION";
        public const string TOKEN_NAME_SMTP_SSL_STARTUP_MODE = @"SMTP_SSL_STARTUP_MODE";

        public const string REGISTRY_KEY_CLASSIC_ASP_PATH = "CLASSIC_ASP_PATH";
        /// <summary>
        /// Key under HKEY_LOCAL_MACHINE, read through the 32-bit view, whose CLASSIC_ASP_PATH value
        /// is the root folder for the SMTP config file.
        /// </summary>
        public const string PELVATRA_REPORTS_REGISTRY_PATH = @"SOFTWARE\PELVATRA\PelvatraReports";

        public const string FOLDER_NAME_EMAIL = @"EMAIL";

        public const string REPORTS_EMAIL_CONFIG_FILE_NAME = @"SMTP_CONFIG.TXT";

        public const string STR_NO = @"NO";
        public const string STR_YES = @"YES";

        // Debug levels
        public const int DEBUG_LEVEL_LOW_1 = 1;
        public const int DEBUG_LEVEL_MEDIUM_2 = 2;
        public const int DEBUG_LEVEL_HIGH_3 = 3;
        public const int DEBUG_LEVEL_INTERNALS_4 = 4;
        // Last information
        public const int ADL_LAST_WAS_LEFT_1 = 1;
        /// <summary>
        /// Values for iErrLastWas in C770: they record which bracket was seen last, so that two '['
        /// or two ']' in a row can be logged.
        /// </summary>
        public const int ADL_LAST_WAS_RIGHT_2 = 2;

        /// <summary>
        /// Cap on G_lstTokens in C770; reaching it stops tokenising and keeps the tokens read so
        /// far.
        /// </summary>
        public const int MAX_TOKENS = 262144; // 2^18 = 262,144
        /// <summary>
        /// Longest stretch of buffer text quoted in a bracket error message.
        /// </summary>
        public const int MAX_TOKEN_LENGTH_TO_LOG_256 = 256;
        /// <summary>
        /// Assigned to Htmlmailer.RuntimeLicense before any other property is set in L720.
        /// </summary>
        public const string IP_WORKS_LICENSE = @"YOUR_IPWORKS_RUNTIME_LICENSE";

        // Inits
        private static readonly ILog objLog = LogManager.GetLogger("SendEmailLog"); // Added for 7.29.21

        /// <summary>
        /// Fills OUT_objEmailDetails from {root}\EMAIL\SMTP_CONFIG.TXT, where root is the
        /// CLASSIC_ASP_PATH registry value. Returns false if the root, the file, the read or the
        /// tokenising fails, or on a bad port or an empty SSL mode. Fields whose tokens are absent
        /// keep the values the caller passed in, fields set before a failure stay set, and unknown
        /// tokens are skipped.
        /// </summary>
        public static bool L710_ParseEmailDetailsFile(ref EmailDetails OUT_objEmailDetails)
        {
            // Initialization
            bool bReturn = true; // Assume success
            string sLogMessage;
            
            try
            {
                objLog.Info("");
                objLog.InfoFormat(@"L710_ParseEmailDetailsFile");

                string sRegistryValue = string.Empty;
                // Failure to open the key and a missing or empty value both end here. L110 returns
                // true when only the value is missing, so the IsNullOrEmpty test is what catches
                // that case.
                if (!L110_GetRegistryValue(PELVATRA_REPORTS_REGISTRY_PATH, REGISTRY_KEY_CLASSIC_ASP_PATH, ref sRegistryValue) || string.IsNullOrEmpty(sRegistryValue))
                {
                    bReturn = false;
                    goto Cleanup; // **** JUMP TO ****
                }

                string sRootPath = sRegistryValue;
                objLog.InfoFormat(@"L710_ParseEmailDetailsFile");
                // Example: a root of C:\Sites\App gives C:\Sites\App\EMAIL\SMTP_CONFIG.TXT.
                var sEmailConfigFilePath = $@"{sRootPath}\{FOLDER_NAME_EMAIL}\{REPORTS_EMAIL_CONFIG_FILE_NAME}";
                objLog.InfoFormat(@"sEmailConfigFilePath = " + sEmailConfigFilePath);
                // A missing file returns false without an error entry of its own; C760 logs only
                // the path it checked.
                if (!C760_DoesFileExist(sEmailConfigFilePath))
                {
                    bReturn = false;
                    goto Cleanup; // **** JUMP TO ****
                }

                string sFileContents = string.Empty;
                // An empty file also counts as a read failure here, because L750 returns false for
                // zero bytes.
                if (!L750_ReadFileAsBinary(sEmailConfigFilePath, ref sFileContents))
                {
                    sLogMessage = $@"*** ERROR *** Failed to read '{sEmailConfigFilePath}'";
                    objLog.Error(sLogMessage);
                    bReturn = false;
                    goto Cleanup; // **** JUMP TO ****
                }

                // Parse command script into tokens
                G_lstTokens = new List<string>();
                // Both statics must be set before C770_PartialParse, which reads G_sPartialBuffer
                // and appends to G_lstTokens. The fresh list keeps tokens from an earlier call out
                // of this parse.
                G_sPartialBuffer = sFileContents;
                // The empty start token matches the first bracketed item, so collection starts at
                // the top of the file and stops at the first [END].
                if (!C770_PartialParse("", "[END]"))
                {
                    objLog.Error(@"*** ERROR *** Failed C510_PartialParse");
                    bReturn = false;
                    goto Cleanup; // **** JUMP TO ****
                }

                for (int I = 0; I < G_lstTokens.Count; I++)
                {
                    var sToken = G_lstTokens[I];
                    
                    // Only the key is upper-cased for matching; values keep their case.
                    sToken = sToken.ToUpper();
                    switch (sToken)
                    {
                        case TOKEN_NAME_SMTP_HOST:
                            I++;
                            sToken = G_lstTokens[I];
                            sToken = sToken.Trim();
                            if (string.IsNullOrEmpty(sToken))
                            {
                                continue;
                            }
                            OUT_objEmailDetails.sSMTPHost = sToken;
                            break;

                        case TOKEN_NAME_SMTP_PORT:
                            I++;
                            sToken = G_lstTokens[I];
                            // A parse failure stops the whole parse with false, and TryParse has
                            // by then set uSMTPPort to 0. Negative values and values above
                            // uint.MaxValue fail the same way.
                            if (!uint.TryParse(sToken, out OUT_objEmailDetails.uSMTPPort))
                            {
                                sLogMessage = $@"*** ERROR *** Failed to parse [SMTP_PORT] value {sToken} in file '{sEmailConfigFilePath}'";
                                objLog.Error(sLogMessage);
                                bReturn = false;
                                goto Cleanup; // **** JUMP TO ****
                            }
                            break;

                        case TOKEN_NAME_SMTP_USER_NAME:
                            I++;
                            sToken = G_lstTokens[I];
                            // Unlike the plain-text keys, this value is not trimmed before it is
                            // stored and decoded.
                            if (string.IsNullOrEmpty(sToken))
                            {
                                continue;
                            }
                            OUT_objEmailDetails.sEncryptedSMTPUserID = sToken;
                            // If decoding throws, L740 returns false and sDecryptedSMTPUserID
                            // keeps its earlier value, while parsing carries on.
                            L740_DecodePassword(OUT_objEmailDetails.sEncryptedSMTPUserID, ref OUT_objEmailDetails.sDecryptedSMTPUserID);
                            break;

                        case TOKEN_NAME_SMTP_PASSWORD:
                            I++;
                            sToken = G_lstTokens[I];
                            if (string.IsNullOrEmpty(sToken))
                            {
                                continue;
                            }
                            OUT_objEmailDetails.sEncryptedSMTPPassword = sToken;
                            // Same handling as the user name: stored untrimmed, then decoded into
                            // sDecryptedSMTPPassword.
                            L740_DecodePassword(OUT_objEmailDetails.sEncryptedSMTPPassword, ref OUT_objEmailDetails.sDecryptedSMTPPassword);
                            break;

                        case TOKEN_NAME_SMTP_USER_NAME_PLAIN_TEXT:
                            I++;
                            sToken = G_lstTokens[I];
                            sToken = sToken.Trim();
                            if (string.IsNullOrEmpty(sToken))
                            {
                                continue;
                            }
                            OUT_objEmailDetails.sDecryptedSMTPUserID = sToken;
                            break;

                        case TOKEN_NAME_SMTP_PASSWORD_PLAIN_TEXT:
                            I++;
                            sToken = G_lstTokens[I];
                            sToken = sToken.Trim();
                            if (string.IsNullOrEmpty(sToken))
                            {
                                continue;
                            }
                            OUT_objEmailDetails.sDecryptedSMTPPassword = sToken;
                            break;

                        case TOKEN_NAME_SMTP_FROM_ADDRESS:
                            I++;
                            sToken = G_lstTokens[I];
                            sToken = sToken.Trim();
                            if (string.IsNullOrEmpty(sToken))
                            {
                                continue;
                            }
                            OUT_objEmailDetails.sSMTPFrom = sToken;
                            break;

                        case TOKEN_NAME_SMTP_USE_AUTHENTICATION:
                            I++;
                            sToken = G_lstTokens[I];
                            sToken = sToken.Trim();
                            // Only YES in any case counts as true, so values such as TRUE or Y
                            // turn authentication off.
                            if (sToken.Equals(STR_YES, StringComparison.CurrentCultureIgnoreCase))
                            {
                                OUT_objEmailDetails.bSMTPUseLogonAuthentication = true;
                            }
                            else
                            {
                                OUT_objEmailDetails.bSMTPUseLogonAuthentication = false;
                            }
                            break;

                        case TOKEN_NAME_SMTP_SSL_STARTUP_MODE:
                            I++;
                            sToken = G_lstTokens[I];
                            sToken = sToken.Trim();
                            // Unlike the other keys, an empty SSL mode is an error that fails the
                            // whole parse rather than being skipped.
                            if (string.IsNullOrEmpty(sToken))
                            {
                                sLogMessage = $@"*** ERROR *** No value specified for '{TOKEN_NAME_SMTP_SSL_STARTUP_MODE}' token";
                                objLog.Error(sLogMessage);
                                bReturn = false;
                                goto Cleanup; // **** JUMP TO ****

                            }
                            OUT_objEmailDetails.sSMTPSSLMode = sToken;
                            break;

                        default:
                            break;
                    }
                }
                // Every early failure jumps here with bReturn already false; leaving the loop
                // normally keeps it true.
                Cleanup: ;
            }
            catch (Exception e)
            {
                // This also catches the index error from a key with no following value.
                sLogMessage = $@"Unhandled Exception, error: {e.Message}";
                objLog.Error(sLogMessage);
                bReturn = false;
            }
            return bReturn;
        }

        /// <summary>
        /// Builds and sends one HTML email using settings from L710_ParseEmailDetailsFile. Returns
        /// false if the settings cannot be read, or if connecting, sending or disconnecting raises
        /// an IPWorksException. The config file is parsed again on every call, so edits to it apply
        /// to the next send.
        /// </summary>
        public static bool L720_SendEmail_HTML(EmailValues emailValues)
        {
            // Initialization
            bool bReturn = true; // Assume success
            string sLogMessage;

            try
            {
                objLog.Info("");
                objLog.InfoFormat(@"L720_SendEmail_HTML");
                objLog.InfoFormat("To = " + emailValues.To);
                objLog.InfoFormat("CC = " + emailValues.Cc);
                objLog.InfoFormat("Bcc = " + emailValues.Bcc);
                objLog.InfoFormat("Subject = " + emailValues.Subject);
                objLog.InfoFormat("Body = " + emailValues.Body);
                objLog.InfoFormat("Attachment = " + emailValues.AttachmentFilePath);

                // A fresh EmailDetails on each call means any field the file does not set stays at
                // its default: null, 0 or false.
                EmailDetails objEmailDetails = new EmailDetails();

                if (!L710_ParseEmailDetailsFile(ref objEmailDetails))
                {
                    objLog.Error("*** ERROR *** Failed to parse email details file");
                    bReturn = false;
                    goto Cleanup; // **** JUMP TO ****
                }

                Htmlmailer objHtmlmailer = new Htmlmailer();

                // Register license

                objHtmlmailer.RuntimeLicense = IP_WORKS_LICENSE;

                // Configure mail server
                objHtmlmailer.MailServer = objEmailDetails.sSMTPHost;

                // A port of 0, from a missing or failed SMTP_PORT, leaves the component's own
                // default port in place.
                if (objEmailDetails.uSMTPPort > 0)
                {
                    objHtmlmailer.MailPort = (int)objEmailDetails.uSMTPPort;
                }

                // Credentials are set only when a user name was decoded or given in plain text;
                // the password is set alongside it even if it is null.
                if (!string.IsNullOrEmpty(objEmailDetails.sDecryptedSMTPUserID)) //SMTP auth credentials included
                {
                    objHtmlmailer.User = objEmailDetails.sDecryptedSMTPUserID;
                    objHtmlmailer.Password = objEmailDetails.sDecryptedSMTPPassword;
                }

                // Matched ignoring case; None, an empty value or any unlisted name leaves the
                // component's default mechanism.
                if (!string.IsNullOrEmpty(objEmailDetails.sSMTPAuthMode) && (string.Compare(objEmailDetails.sSMTPAuthMode, "None", true) != 0))
                {
                    if (string.Compare(objEmailDetails.sSMTPAuthMode, "User Password", true) == 0)
                    {
                        objHtmlmailer.AuthMechanism = HtmlmailerAuthMechanisms.amUserPassword;
                    }
                    else if (string.Compare(objEmailDetails.sSMTPAuthMode, "NTLM", true) == 0)
                    {
                        objHtmlmailer.AuthMechanism = HtmlmailerAuthMechanisms.amNTLM;
                    }
                    else if (string.Compare(objEmailDetails.sSMTPAuthMode, "Kerberos", true) == 0)
                    {
                        objHtmlmailer.AuthMechanism = HtmlmailerAuthMechanisms.amKerberos;
                    }
                }

                // Matched ignoring case; an empty or unlisted value leaves the component's default
                // start mode.
                if (!string.IsNullOrEmpty(objEmailDetails.sSMTPSSLMode))
                {
                    if (string.Compare(objEmailDetails.sSMTPSSLMode, "None", true) == 0)
                    {
                        objHtmlmailer.SSLStartMode = HtmlmailerSSLStartModes.sslNone;
                    }
                    else if (string.Compare(objEmailDetails.sSMTPSSLMode, "Automatic", true) == 0)
                    {
                        objHtmlmailer.SSLStartMode = HtmlmailerSSLStartModes.sslAutomatic;
                    }
                    else if (string.Compare(objEmailDetails.sSMTPSSLMode, "Implicit", true) == 0)
                    {
                        objHtmlmailer.SSLStartMode = HtmlmailerSSLStartModes.sslImplicit;
                    }
                    else if (string.Compare(objEmailDetails.sSMTPSSLMode, "Explicit", true) == 0)
                    {
                        objHtmlmailer.SSLStartMode = HtmlmailerSSLStartModes.sslExplicit;
                    }
                }

                // The sender comes from the config file, not from emailValues.From.
                objHtmlmailer.From = objEmailDetails.sSMTPFrom;
                objHtmlmailer.SendTo = emailValues.To;
                objHtmlmailer.Cc = emailValues.Cc;
                objHtmlmailer.BCc = emailValues.Bcc;
                objHtmlmailer.Subject = emailValues.Subject;
                objHtmlmailer.MessageHTML = emailValues.Body;
                objLog.Info("Body  = " + emailValues.Body);

                // A missing, empty or null attachment path only logs a warning, and the mail is
                // sent without it.
                if (C760_DoesFileExist(emailValues.AttachmentFilePath))
                {
                    sLogMessage = $@"Adding file '{emailValues.AttachmentFilePath}' as attachment";
                    objLog.Error(sLogMessage);
                    objHtmlmailer.AddAttachment(emailValues.AttachmentFilePath);
                }
                else
                {
                    sLogMessage = $@"** Warning ** Attachment file '{emailValues.AttachmentFilePath}' does not exist";
                    objLog.Error(sLogMessage);
                }

                // Connect, Send and Disconnect run in order inside one try. An IPWorksException at
                // any step skips the later steps, including Disconnect, and returns false; other
                // exceptions reach the outer catch.
                try
                {
                    // Connect
                    sLogMessage = $@"Connecting to SMTP server '{objEmailDetails.sSMTPHost}' for sending email";
                    objLog.Error(sLogMessage);
                    objHtmlmailer.Connect();

                    sLogMessage = $@"Successfully connected to SMTP server '{objEmailDetails.sSMTPHost}'";
                    objLog.Error(sLogMessage);

                    // Send
                    sLogMessage = $@"Sending email to following recipients: '{objHtmlmailer.SendTo}'";
                    objLog.Error(sLogMessage);
                    objHtmlmailer.Send();

                    sLogMessage = $@"Successfully send email to following recipients: '{objHtmlmailer.SendTo}'";
                    objLog.Error(sLogMessage);

                    // Disconnect
                    sLogMessage = $@"Disconnecting from SMTP server '{objEmailDetails.sSMTPHost}'";
                    objHtmlmailer.Disconnect();

                    sLogMessage = $@"Successfully disconnected from SMTP server '{objEmailDetails.sSMTPHost}'";
                    objLog.Error(sLogMessage);

                }
                catch (IPWorksException e)
                {
                    sLogMessage = $@"Exception, error: {e.Message}";
                    objLog.Error(sLogMessage);
                    bReturn = false;
                }
                // Reached directly when the config cannot be parsed, skipping all mailer setup.
                Cleanup: ;

            }
            catch (Exception e)
            {
                sLogMessage = $@"Unhandled Exception, error: {e.Message}";
                objLog.Error(sLogMessage);
                bReturn = false;
            }
            return bReturn;
        }

        /// <summary>
        /// Reverses the file's character encoding: the first character XORed with 122 gives a
        /// 16-bit seed, and each later character XORed with that seed gives one output character.
        /// Inputs of length 0 or 1 give an empty string. The 1024-char buffers limit input to 1023
        /// characters; longer input throws, is logged, and returns false with OUT_sDecPassword
        /// unchanged.
        /// </summary>
        public static bool L740_DecodePassword(string IN_sEncPassword, ref string OUT_sDecPassword)
        {
            bool bReturn = false;
            try
            {
                objLog.Info("");
                objLog.InfoFormat(@"L740_DecodePassword");
                objLog.InfoFormat(@"IN_sEncPassword = ********");

                char[] chEncPassword = new char[1024];
                char[] chDecPassword = new char[1024];

                int nLen;

                int iLoop = 0;
                ushort wSeed;
                int I;
            
                nLen = IN_sEncPassword.Length;

                I = 0;
                while (I < nLen)
                {
                    chEncPassword[I] = IN_sEncPassword[I];
                    I++;
                }
                // This '\0' marks the end for the loop below, which stops at the first '\0', so a
                // NUL inside the input also ends decoding early.
                chEncPassword[I] = '\0';

                if (nLen > 1)
                {
                    // Example for a three-character input c0 c1 c2: seed = c0 ^ 122, and the
                    // output is (c1 ^ seed) followed by (c2 ^ seed), two characters in all.
                    wSeed = (ushort)(chEncPassword[0] ^ (char)122);
                    for (I = 0; chEncPassword[I + 1] != '\0'; I++)
                    {
                        chDecPassword[I] = (char)(chEncPassword[I + 1] ^ wSeed);
                        iLoop++;
                    }
                }

                // iLoop counts the decoded characters, so only that many are taken from the
                // buffer.
                OUT_sDecPassword = new string(chDecPassword, 0, iLoop);
                bReturn = true;
            }
            catch (Exception e)
            {
                var sLogMessage = $@"Unhandled Exception, error: {e.Message}";
                Console.WriteLine(sLogMessage);
                objLog.Error(sLogMessage);
            }
            objLog.InfoFormat(bReturn.ToString());
            return bReturn;
        }

        /// <summary>
        /// Reads one value from HKEY_LOCAL_MACHINE through the 32-bit registry view, so a 64-bit
        /// process on 64-bit Windows reads the WOW6432Node copy. Returns false only when the hive
        /// or key cannot be opened. A missing value is logged as a warning, returns true and leaves
        /// OUT_sRegistryValue as passed in. Non-string values come back as their ToString text.
        /// </summary>
        public static bool L110_GetRegistryValue(string IN_sRegistryKey, string IN_sValueName, ref string OUT_sRegistryValue)
        {
            bool bReturn = true; // Assume success
            string sLogMessage;

            try
            {
                objLog.Info("");
                objLog.InfoFormat(@"L110_GetRegistryValue");
                objLog.InfoFormat("IN_sRegistryKey = " + IN_sRegistryKey);
                objLog.InfoFormat("IN_sValueName = " + IN_sValueName);

                object objValue = null;
                RegistryKey objKey = null;
                RegistryKey objSubKey = null;
                objKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

                if (objKey == null)
                {
                    objLog.Error("*** ERROR *** Failed to open registry hive HKEY_LOCAL_MACHINE");
                    bReturn = false;
                    goto Cleanup; // **** JUMP TO ****
                }

                // Opened read-only.
                objSubKey = objKey.OpenSubKey(IN_sRegistryKey, false);
                if (objSubKey == null)
                {
                    sLogMessage = $@"*** ERROR *** Failed to open registry key '{IN_sRegistryKey}'under HKEY_LOCAL_MACHINE";
                    objLog.Error(sLogMessage);
                    bReturn = false;
                }
                else
                {
                    // ok now i have the key ... the next thing is to get the value
                    objValue = objSubKey.GetValue(IN_sValueName);
                    if (objValue == null)
                    {
                        sLogMessage = $@"** Warning ** Registry value '{IN_sValueName}' does not exist under HKEY_LOCAL_MACHINE\{IN_sRegistryKey}";
                        objLog.Error(sLogMessage);
                    }
                    else
                    {
                        OUT_sRegistryValue = objValue.ToString();
                    }
                }
                Cleanup: ;
                // Keys are closed both on the normal path and after the hive-open jump; an
                // exception before this point skips the closing.
                if (objSubKey != null)
                {
                    objSubKey.Close();
                    objSubKey = null;
                }

                if (objKey != null)
                {
                    objKey.Close();
                    objKey = null;
                }
            }
            catch (Exception e)
            {
                // The exception is logged without changing bReturn, so the caller's empty-value
                // check decides what happens next.
                sLogMessage = $@"Unhandled Exception, error: {e.Message}";
                objLog.Error(sLogMessage);
            }
            return bReturn;
        }

        /// <summary>
        /// Reads the whole file and maps each byte to the char with the same code (0 to 255), with
        /// no text decoding. A UTF-8 multi-byte character therefore becomes several chars, and a
        /// byte-order mark, if present, stays as leading characters. An empty path or empty file
        /// returns false; an I/O error, such as a missing file, is logged and returns false.
        /// </summary>
        public static bool L750_ReadFileAsBinary(string IN_sFilePath, ref string OUT_sFileContents)
        {
            bool bReturn = true; // Assume success
            string sLogMessage;

            try
            {
                objLog.Info("");
                objLog.InfoFormat(@"L750_ReadFileAsBinary");
                objLog.InfoFormat(@"IN_sFilePath = " + IN_sFilePath);

                // Cleared first, so every false return after this point leaves an empty string.
                OUT_sFileContents = string.Empty;

                if (string.IsNullOrEmpty(IN_sFilePath))
                {
                    objLog.Error("*** ERROR *** File path is empty ");
                    bReturn = false;
                    goto Cleanup; // **** JUMP TO ****
                }

                byte[] fileByteArray = File.ReadAllBytes(IN_sFilePath);

                if (fileByteArray == null)
                {
                    sLogMessage = $@"*** ERROR *** Failed to read file '{IN_sFilePath}'";
                    objLog.Error(sLogMessage);
                    bReturn = false;
                    goto Cleanup; // **** JUMP TO ****
                }

                if (fileByteArray.Length == 0)
                {
                    sLogMessage = $@"** Warning ** File '{IN_sFilePath}' is empty";
                    objLog.Error(sLogMessage);
                    bReturn = false;
                    goto Cleanup; // **** JUMP TO ****
                }

                // One extra slot holds the '\0' terminator, which the string below leaves out by
                // taking only iIndex characters.
                var chFileContents = new char[fileByteArray.Length + 1];
                int iIndex = 0;
                foreach (var bitChar in fileByteArray)
                {
                    // Example: byte 0xE9 becomes the char U+00E9.
                    chFileContents[iIndex] = (char)bitChar; // Note: Some folks do the twos complement thing of &= 0xFF. I have determined this is not needed
                    iIndex++;
                }
                chFileContents[iIndex] = '\0'; // Null terminate the file contents

                var sContents = new string(chFileContents, 0, iIndex); // Convert to a string
                sLogMessage = $@"sFileContents length = {sContents.Length}";
                objLog.Error(sLogMessage);

                OUT_sFileContents = sContents;

                Cleanup: ;
            }
            catch (Exception e)
            {
                sLogMessage = $@"Unhandled Exception, error: {e.Message}";
                objLog.Error(sLogMessage);
                bReturn = false;
            }
            return bReturn;
        }

        /// <summary>
        /// Returns File.Exists for the path, which is false for null, empty or inaccessible paths
        /// as well as missing ones; an unexpected exception is logged and also gives false.
        /// </summary>
        public static bool C760_DoesFileExist(string IN_sFileToCheck)
        {
            bool bReturn = true; // Assume success
            string sLogMessage;
            
            try
            {
                objLog.Info("");
                objLog.InfoFormat(@"C760_DoesFileExist");
                objLog.InfoFormat("IN_sFileToCheck = " + IN_sFileToCheck);

                // The path is echoed only at debug level 3 or above.
                if (G_iDebugLevel >= DEBUG_LEVEL_HIGH_3)
                {
                    sLogMessage = $@"File .................................. {IN_sFileToCheck}";
                    objLog.InfoFormat(sLogMessage);
                }

                bReturn = File.Exists(IN_sFileToCheck);
            }
            catch (Exception e)
            {
                sLogMessage = $@"Unhandled Exception, error: {e.Message}";
                objLog.InfoFormat(sLogMessage);
                if (e.InnerException != null)
                {
                    sLogMessage = $@"Inner Exception, error: {e.InnerException.Message}";
                    objLog.InfoFormat(sLogMessage);
                }
                bReturn = false;
            }
            return bReturn;
        }

        /// <summary>
        /// Tokenises G_sPartialBuffer in two passes. The first pass walks the buffer up to the
        /// first [END], counting line breaks and brackets and logging unbalanced or doubled
        /// brackets; these problems are only logged and do not fail the call. The second pass
        /// appends the text inside each '[...]' to G_lstTokens from the start token on, until END],
        /// the end token or MAX_TOKENS is reached. Text outside brackets is ignored. Returns true
        /// unless an exception occurs.
        /// </summary>
        public static bool C770_PartialParse(string IN_sStartToken, string IN_sEndToken)
        {
            bool bReturn = false; // Assume failure
            try
            {
                objLog.Info("");
                objLog.InfoFormat(@"C770_PartialParse");
                objLog.InfoFormat("IN_sStartToken = " + IN_sStartToken);
                objLog.InfoFormat("IN_sEndToken = " + IN_sEndToken);

                // Initialization
                bool bStartTokenFound, bEndTokenFound;
                string sEndToken;
                string sStartToken = IN_sStartToken;
                
                sEndToken = IN_sEndToken;

                string sToken, sLogMessage, sTempChar;

                string sBuffer = G_sPartialBuffer;
                int iLen, iIndex;
                int iCntPlus = 0, iCntMinus = 0;
                int iErrLastWas = 0;
                int iLineNumber = 0;

                iLineNumber = 1;
                for (iLen = 0; iLen < sBuffer.Length; iLen++)
                {
                    // sTempChar is the rest of the buffer from position iLen, so each check below
                    // looks at the characters starting here.
                    sTempChar = sBuffer.Substring(iLen);
                    // If we found the end token
                    if ((sTempChar.Length >= 5) && (string.Compare(sTempChar.Substring(0, 5), "[END]", true) == 0))
                    {
                        // An [END] in any case ends the first pass early, which also skips the
                        // "missing" message below.
                        goto Cleanup; // **** PREMATURE EXIT**** IT FOUND THE END TOKEN
                    }

                    // Other wise, look for a carriage return / line feed
                    if ((sTempChar.Length >= 2) && (string.Compare(sTempChar.Substring(0, 2), "\r\n", true) == 0))
                    {
                        iLineNumber++;
                    }

                    // Are we in the middle of finding tokens with the lower bracket?
                    if (string.Compare(sTempChar.Substring(0, 1), "[", true) == 0)
                    {
                        // Two '[' with no ']' between them are reported with the line number and
                        // up to 256 characters from this point; the count still goes up.
                        if (iErrLastWas == ADL_LAST_WAS_LEFT_1)
                        {
                            sLogMessage = $@"*** ERROR *** Missing ']' or imbedded '['";
                            var iLogCharLen = MAX_TOKEN_LENGTH_TO_LOG_256;
                            if (sTempChar.Length < MAX_TOKEN_LENGTH_TO_LOG_256) iLogCharLen = sTempChar.Length;
                            sToken = $"{sTempChar.Substring(0, iLogCharLen)}";
                            sLogMessage = $"Line in error: {iLineNumber}, error near or preceding '{sToken}'";

                            objLog.InfoFormat(sLogMessage);

                            objLog.Info(" ");
                            objLog.Info(" ");
                            objLog.Info(" ");

                        }
                        iErrLastWas = ADL_LAST_WAS_LEFT_1;
                        iCntPlus++;
                    }

                    // Are we in the middle of finding tokens with the upper bracket?
                    if (string.Compare(sTempChar.Substring(0, 1), "]", true) == 0)
                    {
                        // The mirror case: two ']' in a row are logged the same way, and the count
                        // still goes up.
                        if (iErrLastWas == ADL_LAST_WAS_RIGHT_2)
                        {
                            sLogMessage = $@"*** ERROR *** Missing '[' or imbedded ']";
                            objLog.Error(sLogMessage);

                            var iLogCharLen = MAX_TOKEN_LENGTH_TO_LOG_256;
                            if (sTempChar.Length < MAX_TOKEN_LENGTH_TO_LOG_256) iLogCharLen = sTempChar.Length;
                            sToken = $"{sTempChar.Substring(0, iLogCharLen)}";
                            sLogMessage = $"Line in error: {iLineNumber}, error near or preceding '{sToken}'";
                            objLog.InfoFormat(sLogMessage);
                            objLog.InfoFormat(" ");
                            objLog.InfoFormat(" ");
                            objLog.InfoFormat(" ");

                        }
                        iErrLastWas = ADL_LAST_WAS_RIGHT_2;
                        iCntMinus++;
                    }
                }
                // Reached only when the scan ran to the end without seeing [END]; the call still
                // continues and can still return true.
                sLogMessage = $@"*** ERROR *** [END] statement missing";
                objLog.Error(sLogMessage);
                objLog.InfoFormat(" ");

                Cleanup: ;
                // A count mismatch is logged, and parsing still goes on.
                if (iCntPlus != iCntMinus)
                {
                    sLogMessage = $@"*** ERROR *** In the input file, the '[' ']' do not match; correct and rerun";
                    objLog.Error(sLogMessage);
                    objLog.Info(" ");
                    sLogMessage = $@"Number of '[' ......................... {iCntPlus}";
                    objLog.Info(sLogMessage);
                    objLog.Info(" ");
                    sLogMessage = $@"Number of ']' ......................... {iCntMinus}";
                    objLog.Info(sLogMessage);
                    objLog.Info(" ");
                }

                bStartTokenFound = false;
                bEndTokenFound = false;

                // An [END] marker is what normally ends this loop; otherwise it ends at the
                // MAX_TOKENS cap, after the end token, or through an exception caught below.
                while (true) // Do
                {
                    if (bEndTokenFound) // If we found the end token
                    {
                        iIndex = sBuffer.IndexOf("[");

                        iIndex--;
                        // sBuffer is a local copy, so this trimming does not change
                        // G_sPartialBuffer.
                        sBuffer = sBuffer.Substring(iIndex);
                        break;
                    }

                    if (G_lstTokens.Count >= MAX_TOKENS)
                    {
                        objLog.Info(" ");
                        sLogMessage = $@"*** ERROR *** Token limit of {MAX_TOKENS} exceeded, please reduce complexity of command stream";
                        objLog.Info(sLogMessage);
                        objLog.Info(" ");
                        sLogMessage = $@"*** ERROR *** will process the {MAX_TOKENS} tokens read";
                        objLog.Info(sLogMessage);
                        objLog.Info(" ");
                        break;
                    }

                    // Moves past the next '['; if none is left, -1 + 1 = 0 leaves the buffer
                    // unchanged. Example: '[SMTP_PORT][587][END]' becomes 'SMTP_PORT][587][END]',
                    // the token added is 'SMTP_PORT', and the next pass moves past the '[' before
                    // 587.
                    iIndex = sBuffer.IndexOf("[");
                    iIndex++;
                    sBuffer = sBuffer.Substring(iIndex);

                    // Substring throws if fewer than four characters remain after the '['; the
                    // outer catch then returns false, and the tokens gathered so far stay in
                    // G_lstTokens.
                    sToken = sBuffer.Substring(0, "END]".Length);

                    // If the token is the [END] token
                    if (string.Compare(sToken, "END]", true) == 0)
                    {
                        break;
                    }

                    if (!bStartTokenFound)
                    {
                        // With an empty start token, Substring(0, 0) equals it, so the first item
                        // starts collection; with a non-empty one, earlier items are skipped by
                        // continue.
                        sToken = sBuffer.Substring(0, sStartToken.Length);
                        if (string.Compare(sToken, sStartToken, true) != 0)
                        {
                            continue; // **** PREMATURE EXIT ****
                        }

                        bStartTokenFound = true;
                    }
                    else
                    {
                        // The end token is compared against text that has already lost its '['. On
                        // a match this item is still added, and the loop stops on the next pass.
                        sToken = sBuffer.Substring(0, sEndToken.Length);
                        if (string.Compare(sToken, sEndToken, true) == 0)
                        {
                            bEndTokenFound = true;
                        }
                    }

                    // Determine token up to "]" and add it to a variable
                    iIndex = sBuffer.IndexOf("]");
                    G_lstTokens.Add(sBuffer.Substring(0, iIndex));
                }

                // The token dump runs only at debug level 2 or above.
                if (G_iDebugLevel >= DEBUG_LEVEL_MEDIUM_2)
                {
                    objLog.Info(" " + DEBUG_LEVEL_MEDIUM_2);
                    objLog.InfoFormat("Partial Token Count", G_lstTokens.Count);
                    objLog.Info(" ");

                    for (iIndex = 0; iIndex < G_lstTokens.Count; iIndex++)
                    {
                        sToken = G_lstTokens[iIndex];
                        sLogMessage = $@"Token [{iIndex.ToString().PadLeft(4, '0')}]........................... '{sToken}'";
                        objLog.Info(sLogMessage);
                    }

                    objLog.Info(" " + DEBUG_LEVEL_MEDIUM_2);
                }
                bReturn = true; // Success
            }
            catch (Exception e)
            {
                // Any exception gives false, but tokens already added stay in G_lstTokens.
                var sLogMessage = $@"Unhandled Exception, error: {e.Message}";
                objLog.Error(sLogMessage);
                if (e.InnerException != null)
                {
                    sLogMessage = $@"Inner Exception, error: {e.InnerException.Message}";
                    objLog.Error(sLogMessage);
                }
            }
            return bReturn;
        }
    }
}   // End of namespace ZalteVo.Logic
// **************************************************
