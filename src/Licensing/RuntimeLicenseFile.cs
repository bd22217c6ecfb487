/*
 * Reads a text license file into a private list of RuntimeLicense entries, one per non-empty line,
 * and writes that list back out. TryLoad records Path before parsing, and Save writes to that
 * Path, so TryLoad must run before Save can succeed. A line starting with '#' becomes an inactive
 * entry; on save, inactive entries get "# " put back in front of them. Entries are written in
 * sorted order: active before inactive, then free, node-locked and network, then by line text. The
 * activate and deactivate methods change only memory, while UpdateContent and AddContent save at
 * once.
 */
using torneTec.SessionManagerGUI.Logging;
using torneTec.SessionManagerGUI.IMLicUtil;
using System;
using System.Collections.Generic;
using System.IO;


namespace torneTec.SessionManagerGUI.Licensing
{
    /// <summary>
    /// The torneTec ImplementationDesk runtime license file class.
    /// </summary>
    public class RuntimeLicenseFile
    {
        /// <summary>
        /// Gets the path.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        public string Path { get; private set; }


        /// <summary>
        /// Tries the load.
        /// </summary>
        /// <param name="file">The license file.</param>
        /// <returns>
        ///   <c>true</c> if the file exists and all its lines could be parsed, <c>false</c> otherwise.
        /// </returns>
        public bool TryLoad(string file)
        {
            // Path is set before parsing, so a later Save targets this file even when loading
            // fails. The list is not cleared first, so a second TryLoad appends to the entries
            // already held.
            Path = file;
            try
            {
                // Returns false when the file is missing or any non-empty line fails to tokenize.
                // Lines that did parse stay in the list, and failed lines are never added, so they
                // are not written by a later save.
                return AssembleInformationByParsingLicenseDspFile(file);
            }
            catch (Exception)
            {
                // An I/O exception ends loading with false. Entries read before the exception
                // remain in the list.
                return false;
            }
        }


        /// <summary>
        /// Saves this file.
        /// </summary>
        /// <returns>
        /// This method returns 'true' if the current instances' content can be saved to the same 
        /// file it has been loaded from.
        /// </returns>
        public bool Save()
        {
            // If TryLoad never ran, Path is null and SaveAs returns false.
            return SaveAs(Path);
        }


        /// <summary>
        /// Saves as the content of this instance to a dedicated file.
        /// </summary>
        /// <param name="file">The dedicated  license file.</param>
        /// <returns>
        /// This method returns 'true' if the current instance content can be saved 
        /// to the indicated file.
        /// </returns>
        public bool SaveAs(string file)
        {
            bool saved = true;

            // A blank target is rejected without logging anything.
            if (string.IsNullOrWhiteSpace(file))
            {
                return false;
            }

            try
            {
                // CreateText replaces any existing file, so the written content is exactly the
                // current list.
                using (var newLicenseFile = File.CreateText(file))
                {
                    // The sort reorders the in-memory list itself, so RuntimeLicenses returns
                    // entries in this order after any save.
                    items.Sort(NormalizeLicFileComparer);
                    foreach (var license in items)
                    {
                        if (!license.IsActive)
                        {
                            // The marker written here is the one TokenizeLine strips on load, so
                            // the active state survives a save and reload.
                            newLicenseFile.Write("# ");
                        }
                        newLicenseFile.WriteLine(license.LicenseFileLine);
                    }
                    newLicenseFile.Close();
                }
            }
            catch (Exception ex)
            {
                saved = false;
                // Any write failure is logged and reported as false rather than thrown.
                TraceLogger.LogExceptionAsError(string.Format("Failed to write runtime license file: {0}", file), ex);
            }

            return saved;
        }


        /// <summary>
        /// Sort key, in priority order: active entries come first. Among active entries, free come
        /// before Wibu (node), which come before FlexNet (network), which come before all other
        /// types. Ties go to the ordinal-free text compare of CompareByLine. Inactive entries are
        /// ordered only by text. Example: an active free line "B…" and an active Wibu line "A…"
        /// give -1, so the free line comes first despite its text.
        /// </summary>
        private static int NormalizeLicFileComparer(RuntimeLicense x, RuntimeLicense y)
        {
            int result = 0;

            // Type ranks matter only when both entries are active.
            if (x.IsActive && y.IsActive)
            {
                if (x.IsFreeLicense && y.IsFreeLicense)
                {
                    result = CompareByLine(x, y);
                }
                else if (x.IsFreeLicense)
                {
                    result = -1;
                }
                else if (y.IsFreeLicense)
                {
                    result = 1;
                }
                else if (x.IsNodeLicense && y.IsNodeLicense)
                {
                    result = CompareByLine(x, y);
                }
                else if (x.IsNodeLicense)
                {
                    result = -1;
                }
                else if (y.IsNodeLicense)
                {
                    result = 1;
                }
                else if (x.IsNetworkLicense && y.IsNetworkLicense)
                {
                    result = CompareByLine(x, y);
                }
                else if (x.IsNetworkLicense)
                {
                    result = -1;
                }
                else if (y.IsNetworkLicense)
                {
                    result = 1;
                }
                else
                {
                    result = CompareByLine(x, y);
                }
            }
            else if (x.IsActive)
            {
                // An active entry always sorts before an inactive one, whatever its type.
                result = -1;
            }
            else if (y.IsActive)
            {
                result = 1;
            }
            else
            {
                result = CompareByLine(x, y);
            }

            return result;
        }


        private static int CompareByLine(RuntimeLicense x, RuntimeLicense y)
        {
            // This is a culture-sensitive compare using the current culture. A null line sorts
            // before any string.
            return string.Compare(x.LicenseFileLine, y.LicenseFileLine);
        }


        /// <summary>
        /// Removes the item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public bool RemoveItem(RuntimeLicense item)
        {
            bool result = false;
            // Contains and Remove use the Equals override, a value comparison that needs both
            // entries Valid and equal name, version, type, expiry, dongle and info. The first
            // value-equal entry is removed, which may be a different instance from the one passed
            // in.
            if (items.Contains(item))
            {
                result = true;
                items.Remove(item);
            }

            return result;
        }


        /// <summary>
        /// This list holds every license of the file. All queries, activation changes and saves
        /// work on it.
        /// </summary>
        private List<RuntimeLicense> items = new List<RuntimeLicense>();


        /// <summary>
        /// Gets the runtime licenses.
        /// </summary>
        /// <value>
        /// The runtime licenses.
        /// </value>
        public IList<RuntimeLicense> RuntimeLicenses
        {
            get
            {
                // Returns a copy of the list, so adding to or removing from the result leaves the
                // file untouched. The elements are shared, though, so changing IsActive on them
                // does affect the file.
                return new List<RuntimeLicense>(items);
            }
        }


        /// <summary>
        /// Removes the duplicates.
        /// </summary>
        public void RemoveDuplicates()
        {
            // The key is the license line with all whitespace removed, so "A:FULL, x" and
            // "A:FULL,x" count as duplicates. The first occurrence is kept. IsActive is not part
            // of the key, so an inactive copy after an active one is dropped, and the reverse also
            // happens.
            Dictionary<string, RuntimeLicense> licenseContentDictionary = new Dictionary<string, RuntimeLicense>();
            List<RuntimeLicense> duplicates = new List<RuntimeLicense>();
            foreach (var item in items)
            {
                if (!licenseContentDictionary.ContainsKey(item.LicenseFileLineNoWhiteSpace))
                {
                    licenseContentDictionary.Add(item.LicenseFileLineNoWhiteSpace, item);
                }
                else
                {
                    duplicates.Add(item);
                }
            }

            foreach (var item in duplicates)
            {
                // Duplicates are removed after the loop, because changing the list while iterating
                // over it would throw. The instance itself is removed, not the first equal item,
                // so the copy that was kept stays.
                items.RemoveAll(x => ReferenceEquals(x, item));
            }
        }


        /// <summary>
        /// Gets the dongles.
        /// </summary>
        /// <returns></returns>
        public List<string> GetDongles()
        {
            // Collects distinct dongle numbers in first-seen order, over both active and inactive
            // entries.
            Dictionary<string, RuntimeLicense> dongles = new Dictionary<string, RuntimeLicense>();
            List<string> dongleNumbers = new List<string>();
            foreach (var item in items)
            {
                if (!dongles.ContainsKey(item.DongleNumber))
                {
                    dongles.Add(item.DongleNumber, item);
                    dongleNumbers.Add(item.DongleNumber);
                }
            }

            return dongleNumbers;
        }


        private bool AssembleInformationByParsingLicenseDspFile(string licenseFile)
        {
            bool result = true;
            // A missing file yields false, and the list is left unchanged.
            if (new FileInfo(licenseFile).Exists)
            {
                using (StreamReader reader = File.OpenText(licenseFile))
                {
                    while (!reader.EndOfStream)
                    {
                        string line = reader.ReadLine();
                        // Trimming here lets SkipLine drop lines that hold only whitespace as well
                        // as empty ones.
                        line = line.Trim();
                        // Lines starting with '#' are not skipped. They are parsed as inactive
                        // entries.
                        if (!SkipLine(line))
                        {
                            // The &= keeps reading after a bad line, so every parseable line is
                            // still loaded while the overall result turns false.
                            result &= (ParseLicenseLine(licenseFile, line) != null);
                        }
                    }
                }
            }
            else
            {
                // license file does not exist
                result = false;
            }

            return result;
        }


        private RuntimeLicense ParseLicenseLine(string licenseFile, string line)
        {
            // A fresh instance is filled by TokenizeLine and added only when it parses completely.
            // On failure null is returned and nothing is added.
            RuntimeLicense result = new RuntimeLicense();
            try
            {
                if (TokenizeLine(line, result))
                {
                    items.Add(result);
                }
                else
                {
                    result = null;
                }
            }
            catch (Exception ex)
            {
                string location= licenseFile;
                if (string.IsNullOrWhiteSpace(location))
                {
                    // A null file name means the line came in through AddContent rather than from
                    // a file.
                    location = "Adding content from different license file.";
                }
                TraceLogger.LogExceptionAsError(string.Format("Reading license information failed: '{0}' '{1}'", line, location), ex);
                result = null;
            }

            return result;
        }


        /// <summary>
        /// Expects six comma-separated fields: "Name:KIND", expiry, a third field, info, an
        /// identifier such as "#W123", and version. For example, "Foo:FULL,,x,info,#W123,12" gives
        /// Name "Foo", Kind Full, an empty expiry (permanent), Type Wibu, DongleNumber "123" and
        /// Version "12".
        /// </summary>
        static bool TokenizeLine(string line, RuntimeLicense license)
        {
            // Valid starts true, and each failure path clears it before returning false.
            license.Valid = true;

            line = line.Trim();

            // Removes one leading '#' and trims again, so "# Foo:…" and "#Foo:…" parse the same.
            // LicenseFileLine is stored without the marker, and SaveAs writes it back.
            license.IsActive = !line.StartsWith("#");
            if (!license.IsActive)
            {
                line = line.Substring(1);
                line = line.Trim();
            }

            license.LicenseFileLine = line;

            // A comma inside any field produces more than six tokens, and the line is rejected.
            string[] tokens = line.Split(',');

            if (tokens.GetLength(0) != 6)
            {
                license.Valid = false;
                TraceLogger.LogError(string.Format("Reading license information failed. {0}", "Invalid number of token."));
                return false;
            }

            string[] nameAndType = tokens[0].Split(':');

            // The first field must contain exactly one ':'.
            if (nameAndType.GetLength(0) != 2)
            {
                license.Valid = false;
                TraceLogger.LogError(string.Format("Reading license information failed. {0}", "Invalid number of subtoken."));
                return false;
            }

            license.Name = nameAndType[0].Trim();

            var kind = nameAndType[1].Trim();
            // The kind match is case-sensitive. An unknown kind leaves the entry Valid with Kind
            // Undefined, which KindAsString later logs.
            switch (kind)
            {
                case "FULL":
                    license.Kind = RuntimeLicense.LicenseKind.Full;
                    break;
                case "DEMO":
                    license.Kind = RuntimeLicense.LicenseKind.Evaluation;
                    break;
                default:
                    license.Kind = RuntimeLicense.LicenseKind.Undefined;
                    break;
            }

            // The expiry is kept as raw text. An empty value means permanent, and parsing into a
            // date happens later in RuntimeLicense.
            license.ExpirationDate = tokens[1].Trim();
            license.Info = tokens[3].Trim();
            tokens[4] = tokens[4].Trim();
            // Needs at least three characters: a leading character at index 0, the type letter at
            // index 1, and at least one more character.
            if (tokens[4].Length < 3)
            {
                license.Valid = false;
                TraceLogger.LogError(string.Format("Reading license information failed. {0}", "Invalid licenseidentification format."));
                return false;
            }
            char type = tokens[4][1];
            switch (type)
            {
                case 'N':
                    license.Type = RuntimeLicense.LicenseType.FlexNet;
                    // Trim strips '#' and the type letter from both ends. For example, "#NN45"
                    // becomes "45" and "#N45N" also becomes "45".
                    license.DongleNumber = tokens[4].Trim(new char[] { '#', 'N' });
                    break;
                case 'F':
                    license.Type = RuntimeLicense.LicenseType.Free;
                    license.DongleNumber = tokens[4].Trim(new char[] { '#', 'F' });
                    break;
                case 'W':
                    license.Type = RuntimeLicense.LicenseType.Wibu;
                    license.DongleNumber = tokens[4].Trim(new char[] { '#', 'W' });
                    break;
                default:
                    license.Type = RuntimeLicense.LicenseType.Undefined;
                    // An unknown type letter rejects the line, so DongleNumber "-1" never reaches
                    // the list.
                    license.DongleNumber = "-1";
                    license.Valid = false;
                    TraceLogger.LogError(string.Format("Reading license information failed. {0}", "Invalid licenseidentification format."));
                    return false;
            }
            // The version is stored as written. Activation matching compares normalized forms.
            license.Version = tokens[5].Trim();
            return true;
        }


        private static bool SkipLine(string line)
        {
            bool skip = false;
            skip |= string.IsNullOrEmpty(line);
            return skip;
        }


        /// <summary>
        /// This checks a copy of the list and counts inactive network entries as well.
        /// </summary>
        internal bool ContainsNetworkLicenses()
        {
            foreach (var license in RuntimeLicenses)
            {
                if (license.IsNetworkLicense)
                {
                    return true;
                }
            }

            return false;
        }


        internal RuntimeLicense UpdateContent(RuntimeLicense existingItem, RuntimeLicense newItem)
        {
            // The existing entry takes over the new values only if type, dongle and version match
            // and newItem is Valid. Otherwise it stays as it was. The file is saved, and therefore
            // re-sorted, in both cases.
            var license = existingItem.UpdateContent(newItem);
            Save();
            return license;
        }


        internal RuntimeLicense AddContent(RuntimeLicense newItem)
        {
            // The new entry is rebuilt from its LicenseFileLine, so newItem's IsActive is not
            // carried over. The line is added as active unless it begins with '#'. There is no
            // duplicate check. The result is null if parsing fails, and the file is saved either
            // way.
            var license =  ParseLicenseLine(null, newItem.LicenseFileLine);
            Save();
            return license;
        }


        public bool Contains(string licName)
        {
            bool exists = false;

            if (!string.IsNullOrWhiteSpace(licName))
            {
                // This is an exact, case-sensitive name match over all entries, whether active or
                // not.
                if (null != items.Find(x => (x.Name == licName)))
                {
                    exists = true;
                }
            }

            return exists;
        }


        public bool CanSave { get; set; }


        private bool SetLicenseActiveState(string licName, string licVersion, bool checkVersion, string licID, bool checkID, bool isActive)
        {
            // Both sides are normalized, so "VS 12" matches a stored "12". A null version stays
            // null.
            licVersion = licVersion.NormalizeVersion();

            Predicate<RuntimeLicense> match;

            // The flags choose which fields must match besides the name, which is always compared.
            if (checkVersion && checkID)
            {
                match = x => (x.Name == licName &&
                    x.Version.NormalizeVersion() == licVersion &&
                    x.DongleNumber == licID
                    );
            }
            else if (checkID)
            {
                // The ID is compared to DongleNumber after its '#' and type letter were trimmed,
                // so callers pass "123", not "#W123".
                match = x => (x.Name == licName &&
                    x.DongleNumber == licID
                    );
            }
            else if (checkVersion)
            {
                match = x => (x.Name == licName &&
                    x.Version.NormalizeVersion() == licVersion
                    );
            }
            else
            {
                match = x => (x.Name == licName);
            }

            bool result = true;

            // Validation happens after the predicate is built but before any entry changes. A
            // version of "vs" normalizes to empty and fails here.
            if (string.IsNullOrWhiteSpace(licName))
            {
                result = false;
                TraceLogger.LogError("ActivateLicense failed. Name is ''.");
            }
            else if (checkVersion && (string.IsNullOrWhiteSpace(licVersion)))
            {
                result = false;
                TraceLogger.LogError("ActivateLicense failed. Version is ''.");
            }
            else
            {
                // Every matching entry is changed. If nothing matches, the result is still true.
                // Nothing is saved, so the caller must call Save to keep the change.
                foreach (RuntimeLicense item in items.FindAll(match))
                {
                    item.IsActive = isActive;
                }
            }

            return result;
        }


        public bool ActivateLicense(string licName)
        {
            // Each public wrapper fixes the filter flags and target state, and passes null for any
            // filter it does not use.
            return SetLicenseActiveState(licName: licName, licVersion: null, checkVersion: false, licID: null, checkID: false, isActive: true);
        }


        public bool ActivateLicenseFilterByVersion(string licName, string licVersion)
        {
            return SetLicenseActiveState(licName: licName, licVersion: licVersion, checkVersion: true, licID: null, checkID: false, isActive: true);
        }


        public bool ActivateLicenseFilterByID(string licName, string licID)
        {
            return SetLicenseActiveState(licName: licName, licVersion: null, checkVersion: false, licID: licID, checkID: true, isActive: true);
        }


        public bool ActivateLicenseFilterByVersionAndID(string licName, string licVersion, string licID)
        {
            return SetLicenseActiveState(licName: licName, licVersion: licVersion, checkVersion: true, licID: licID, checkID: true, isActive: true);
        }


        public bool DectivateLicenseByVersionAndID(string licName, string licVersion, string licID)
        {
            // Sets the inactive state only on entries matching name, normalized version and dongle
            // number together.
            return SetLicenseActiveState(licName: licName, licVersion: licVersion, checkVersion: true, licID: licID, checkID: true, isActive: false);
        }


        public bool DeactivateLicenseFilterByVersion(string licName, string licVersion)
        {
            return SetLicenseActiveState(licName: licName, licVersion: licVersion, checkVersion: true, licID: null, checkID: false, isActive: false);
        }


        public bool DeactivateLicenseFilterByID(string licName, string licID)
        {
            return SetLicenseActiveState(licName: licName, licVersion: null, checkVersion: false, licID: licID, checkID: true, isActive: false);
        }


        public bool DeactivateLicense(string licName)
        {
            return SetLicenseActiveState(licName: licName, licVersion: null, checkVersion: false, licID: null, checkID: false, isActive: false);
        }
    }
}
