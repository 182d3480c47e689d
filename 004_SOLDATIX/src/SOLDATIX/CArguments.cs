namespace UserRunas {
    using System.Collections.Specialized;
    using System.Text.RegularExpressions;
    using System;

    /// <summary>
    /// Parses command-line arguments into a name/value table. StringDictionary keys ignore case,
    /// and the first value given for a name wins; later duplicates are dropped.
    /// </summary>
    public class CArguments {
        // Parameters Dictionary
        StringDictionary Parameters = new StringDictionary();

        public CArguments(string[] Args) {
            // Possibleparameters:
            // "/abc:def"
            // "--abc:def"
            // "-abc:def"
            // "--abc=def"
            Regex Spliter = new Regex(@"^-{1,2}|^/|=|:",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Get rid of quotes at start and end of value
            Regex Remover = new Regex(@"^['""]?(.*?)['""]?$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // File path is not iterpreted as a parameter
            Regex fileNamePath = new Regex(@"^[C-Z]:\\.+\..{3}$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Holds the name that is waiting for its value in the next argument; null when no name
            // is pending.
            string Parameter = null;

            // Arguments Feed Splitting and Processing
            foreach (string arg in Args) {
                string[] SplitArg = fileNamePath.IsMatch(arg) ? new string[] { arg } : Spliter.Split(arg,3);

                switch (SplitArg.Length) {
                // Found a value (for the last parameter found (space separator))
                case 1: 
                    if (Parameter != null) {
                        if (!Parameters.ContainsKey(Parameter)) {
                            SplitArg[0] = Remover.Replace(SplitArg[0], "$1");
                            Parameters.Add(Parameter, SplitArg[0]);
                        }
                        Parameter = null;
                    }
                    // else Error: no parameter waiting for a value (skipped)
                    continue;
                // Found just a parameter
                case 2: 
                    // The last parameter is still waiting. With no value, set it to true.
                    if (Parameter != null) {
                        if (!Parameters.ContainsKey(Parameter))
                            Parameters.Add(Parameter, "true");
                    }
                    // The name is held until the next argument: a plain value is assigned to it,
                    // while another name or the end of the input sets it to "true".
                    Parameter = SplitArg[1];
                    continue;
                // Found a parameter with value
                case 3:
                    // The last parameter is still waiting. With no value, set it to true.
                    if (Parameter != null) {
                        if (!Parameters.ContainsKey(Parameter))
                            Parameters.Add(Parameter, "true");
                    }
                    Parameter = SplitArg[1];

                    // Remove possible enclosing characters (",')
                    if (!Parameters.ContainsKey(Parameter)) {
                        SplitArg[2] = Remover.Replace(SplitArg[2], "$1");
                        Parameters.Add(Parameter, SplitArg[2]);
                    }
                    Parameter = null;
                    continue;
                }
            }
            // In case a parameter is still waiting
            if (Parameter != null) {
                if (!Parameters.ContainsKey(Parameter))
                    Parameters.Add(Parameter, "true");
            }
        }

        // Retrieve a parameter value if it exists
        // (overriding c# indexer property)
        public string this[string Param] {
            get {
                // Returns null for a name that was never given.
                return Parameters[Param];
            }
        }
    }
}
