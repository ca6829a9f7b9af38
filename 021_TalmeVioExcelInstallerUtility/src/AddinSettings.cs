/*
 * Registers and unregisters an Excel add-in for one or more Excel versions by editing the per-user
 * Excel registry keys that ExcelHelper opens. Subclasses supply the add-in's name, kind,
 * applicable versions and file path. SetExcelStartupMode is the single entry point that
 * AddAddinToExcelStartup and RemoveAddinFromExcelStartup both go through. It first deletes any
 * Resiliency disabled-item or startup-item entries that mention the add-in. It then writes or
 * removes the numbered OPEN values under the Options key for each version, keeping those OPEN
 * values numbered without gaps on removal.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TalmeVio.Excel.Installer.Utility
{
    internal abstract class AddinSettings
    {
        /// <summary>
        /// Used as a case-insensitive substring match against OPEN values and resiliency entries,
        /// so an entry counts as the add-in's own whatever directory its path holds.
        /// </summary>
        protected abstract string AddinName { get; }
        protected abstract TalmeVio.Excel.Installer.Utility.AddinType AddinType { get; }
        public abstract ExcelVersion[] ApplicableExcelVersions { get; }
        protected abstract string GetFullAddinPath(string addinDir);
        /// <summary>
        /// When a subclass returns false, SetExcelStartupMode still clears resiliency entries but
        /// leaves all OPEN values untouched.
        /// </summary>
        protected virtual bool ExcelStartupModeCanBeSet => true;
        public void SetExcelStartupMode(IEnumerable<KeyValuePair<ExcelVersion, bool>> enablednesses, string addinDir)
        {
            // Resiliency cleanup covers every applicable version, not just those in enablednesses,
            // and runs before any OPEN value is changed.
            try
            {
                RemoveAddinFromDisabledAddins();
            }
            catch (System.Security.SecurityException)
            {
                // Ignore permission exceptions.
            }

            if (ExcelStartupModeCanBeSet)
            {
                if (addinDir != null)
                {
                    //Ensure addin directory doesn't contain quotes, which will cause Excel to fail when using this path
                    addinDir = addinDir.Trim('\"');
                }
                foreach (var versionInfo in enablednesses)
                {
                    if(versionInfo.Value)
                        AddAddinToExcelStartupForVersion(versionInfo.Key, addinDir);
                    else
                        RemoveAddinFromExcelStartupForVersion(versionInfo.Key);
                }
            }
        }

        public void AddAddinToExcelStartup(string addinDir)
        {
            // Enables the add-in for each applicable version whose install path is found in HKLM
            // and removes it from every other applicable version.
            SetExcelStartupMode(ApplicableExcelVersions.Select(ver => new KeyValuePair<ExcelVersion, bool>(ver, ExcelHelper.IsExcelInstalled(ver))), addinDir);
        }

        public void RemoveAddinFromExcelStartup()
        {
            // The empty directory is never used, because the removal path builds no add-in path.
            SetExcelStartupMode(ApplicableExcelVersions.Select(ver => new KeyValuePair<ExcelVersion, bool>(ver, false)), string.Empty);
        }

        /// <summary>
        /// Hook run once per version being enabled, before its Options key is opened.
        /// </summary>
        protected virtual void OnAddingAddinToExcelStartup(ExcelVersion excelVersion)
        {

        }

        private void AddAddinToExcelStartupForVersion(ExcelVersion excelVersion, string addinDir)
        {
            OnAddingAddinToExcelStartup(excelVersion);

            RegistryKey optionsKey = null;
            try
            {
                optionsKey = ExcelHelper.GetExcelOptionsRegistryKey(excelVersion);
                if (optionsKey != null)
                {
                    List<string> openValueNames = new List<string>(optionsKey.GetValueNames());
                    openValueNames.RemoveAll(s => !s.StartsWith("OPEN", StringComparison.OrdinalIgnoreCase));
                    // Ordering by length before name puts OPEN9 ahead of OPEN10, so the walk below
                    // sees indexes in numeric order.
                    openValueNames.Sort((a, b) => a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.Compare(a, b, StringComparison.OrdinalIgnoreCase));

                    List<string> ourReferences = new List<string>();
                    int firstSpace = -1;
                    // Holds the last index seen; starting at -1 makes a missing plain OPEN count
                    // as a gap at index 0.
                    int indexOfLastOPENEmpty = -1;
                    foreach (string openValueName in openValueNames)
                    {
                        if (openValueName.Equals("OPEN", StringComparison.OrdinalIgnoreCase))
                        {
                            indexOfLastOPENEmpty = 0;
                        }
                        else
                        {
                            int index;
                            // Names with a non-numeric suffix are skipped entirely, including the
                            // add-in check below.
                            if (!int.TryParse(openValueName.Substring(4), out index))
                                continue;
                            // Records the first gap in numbering, e.g. OPEN, OPEN1, OPEN3 gives
                            // firstSpace 2.
                            if (firstSpace == -1 && indexOfLastOPENEmpty + 1 != index)
                                firstSpace = indexOfLastOPENEmpty + 1;
                            indexOfLastOPENEmpty = index;
                        }

                        if (((optionsKey.GetValue(openValueName) as string).IndexOf(AddinName, StringComparison.OrdinalIgnoreCase) != -1))
                        {
                            ourReferences.Add(openValueName);
                            // An existing entry for this add-in is reused when it lies before the
                            // first gap, e.g. OPEN, OPEN1 (ours), OPEN2 gives slot 1.
                            if (firstSpace == -1 || firstSpace > indexOfLastOPENEmpty)
                                firstSpace = indexOfLastOPENEmpty;
                        }
                    }

                    // With no gap and no existing entry the new value is appended, e.g. OPEN,
                    // OPEN1 gives 2; with no OPEN values at all it gives 0, written as plain OPEN.
                    if (firstSpace == -1)
                        firstSpace = indexOfLastOPENEmpty + 1;

                    // Clear up other references to our xla - this is only necessary when we have changed the path since last installation
                    foreach (string openValueName in ourReferences)
                        optionsKey.DeleteValue(openValueName, false);

                    // Runs after the deletions, so a chosen slot that held an old reference ends
                    // up with the new value.
                    optionsKey.SetValue(GetNthOpenValueName(firstSpace), GetAddinRegistryValue(addinDir), RegistryValueKind.String);
                }
            }
            finally
            {
                if (optionsKey != null)
                    optionsKey.Close();
            }
        }
        private string GetAddinRegistryValue(string addinDir)
        {
            switch (AddinType)
            {
                case AddinType.Automation:
                    // Automation add-ins are referenced by name after /A, XLLs by quoted path
                    // after /R, and other add-ins by quoted path alone.
                    return "/A " + AddinName;
                case AddinType.Xll:
                    return "/R " + GetFullAddinPath(true, addinDir);
                case AddinType.Normal:
                default:
                    return GetFullAddinPath(true, addinDir);
            }
        }

        public bool AddinIsEnabledForVersion(ExcelVersion excelVersion)
        {
            RegistryKey optionsKey = null;
            try
            {
                // The Options key is created when absent, so a version never configured simply
                // yields false.
                optionsKey = ExcelHelper.GetExcelOptionsRegistryKey(excelVersion);
                if (optionsKey != null)
                {
                    List<string> openValueNames = new List<string>(optionsKey.GetValueNames());
                    openValueNames.RemoveAll(s => !s.StartsWith("OPEN", StringComparison.OrdinalIgnoreCase));
                    foreach (string openValueName in openValueNames)
                    {
                        if ((optionsKey.GetValue(openValueName) as string).IndexOf(AddinName, StringComparison.OrdinalIgnoreCase) != -1)
                            return true;
                    }
                }
            }
            finally
            {
                if (optionsKey != null)
                    optionsKey.Close();
            }

            return false;
        }

        /// <summary>
        /// Deletes every OPEN value mentioning the add-in, then renumbers the remaining values so
        /// no gaps are left.
        /// </summary>
        internal void RemoveAddinFromExcelStartupForVersion(ExcelVersion excelVersion)
        {
            using (RegistryKey optionsKey = ExcelHelper.GetExcelOptionsRegistryKey(excelVersion))
            {
                if (optionsKey != null)
                {
                    List<AddinOpenValue> openValues = optionsKey.GetValueNames().Where(name => name.StartsWith("OPEN", StringComparison.OrdinalIgnoreCase)).Select(name => new AddinOpenValue(name, optionsKey)).ToList();

                    List<AddinOpenValue> deletedOpenValues = new List<AddinOpenValue>();
                    foreach (AddinOpenValue openValue in openValues)
                    {
                        if (openValue.Value.IndexOf(AddinName, StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            optionsKey.DeleteValue(openValue.OriginalValueName, false);
                            deletedOpenValues.Add(openValue);
                        }
                    }
                    if (deletedOpenValues.Any())
                    {
                        foreach (AddinOpenValue deletedValue in deletedOpenValues)
                        {
                            openValues.Remove(deletedValue);
                            // Each deletion shifts every later value down by one, e.g. deleting
                            // OPEN1 from OPEN, OPEN1, OPEN2, OPEN3 moves OPEN2 to 1 and OPEN3 to
                            // 2.
                            openValues.Where(val => val.OriginalOpenIndex > deletedValue.OriginalOpenIndex).ToList().ForEach(val => val.NewOpenIndex--);
                        }
                        // Ascending order matters: OPEN2 is rewritten as OPEN1 before OPEN3 is
                        // rewritten as OPEN2; in the reverse order OPEN3 would overwrite OPEN2
                        // before it had moved.
                        foreach (AddinOpenValue openValue in openValues.Where(val => val.IndexChanged).OrderBy(val => val.NewOpenIndex))
                        {
                            optionsKey.DeleteValue(openValue.OriginalValueName, false);
                            optionsKey.SetValue(openValue.GetNewValueName(), openValue.Value, RegistryValueKind.String);
                        }
                    }
                }
            }


        }

        public void RemoveAddinFromDisabledAddins()
        {
            foreach (ExcelVersion ver in ApplicableExcelVersions)
                RemoveAddinFromDisabledAddinsForVersion(ver);
        }

        /// <summary>
        /// Both Resiliency keys are only opened, not created, so either may be null;
        /// RemoveAddinFromBinaryValuedKey returns early on null.
        /// </summary>
        private void RemoveAddinFromDisabledAddinsForVersion(ExcelVersion excelVersion)
        {
            RegistryKey disabledKey = null;
            RegistryKey startupKey = null;
            try
            {
                disabledKey = ExcelHelper.GetExcelDisabledItemsRegistryKey(excelVersion);
                RemoveAddinFromBinaryValuedKey(disabledKey);

                startupKey = ExcelHelper.GetExcelStartupItemsRegistryKey(excelVersion);
                RemoveAddinFromBinaryValuedKey(startupKey);
            }
            finally
            {
                if (disabledKey != null)
                    disabledKey.Close();

                if (startupKey != null)
                    startupKey.Close();
            }
        }

        private void RemoveAddinFromBinaryValuedKey(RegistryKey key)
        {
            if (key == null)
                return;

            foreach (string valueName in key.GetValueNames())
            {
                // Each value is decoded as UTF-16 bytes before searching for the add-in name.
                string value = Encoding.Unicode.GetString(key.GetValue(valueName) as byte[]);
                if (value.IndexOf(AddinName, StringComparison.OrdinalIgnoreCase) != -1)
                    key.DeleteValue(valueName);
            }
        }

        private string GetNthOpenValueName(int n)
        {
            // Slot 0 is the plain OPEN name; later slots append the number, e.g. 2 gives OPEN2.
            if (n == 0)
                return "OPEN";
            else
                return "OPEN" + n.ToString();
        }

        private string GetFullAddinPath(bool quoted, string addinDir)
        {
            // Quotes wrap the full path so that Excel reads a path containing spaces as one item.
            if (quoted)
                return "\"" + GetFullAddinPath(addinDir) + "\"";
            else
                return GetFullAddinPath(addinDir);
        }

        /// <summary>
        /// Snapshot of one OPEN value: its original name, its string and its parsed index.
        /// NewOpenIndex starts equal to the original index and is decremented during renumbering.
        /// </summary>
        class AddinOpenValue
        {
            public string OriginalValueName { get; private set; }
            public string Value { get; private set; }
            public int OriginalOpenIndex { get; private set; }
            public int NewOpenIndex { get; set; }

            public AddinOpenValue(string openValueName, RegistryKey excelOptionsKey)
            {
                OriginalValueName = openValueName;
                Value = excelOptionsKey.GetValue(openValueName) as string;
                OriginalOpenIndex = NewOpenIndex = GetIndexFromOpenValueName(openValueName);
            }

            public bool IndexChanged => OriginalOpenIndex != NewOpenIndex;

            public string GetNewValueName()
            {
                switch (NewOpenIndex)
                {
                    // An unparseable name keeps its original spelling.
                    case -1:
                        return OriginalValueName;
                    case 0:
                        return "OPEN";
                    default:
                        return "OPEN" + NewOpenIndex;
                }
            }

            private int GetIndexFromOpenValueName(string openValueName)
            {
                // Plain OPEN is index 0, a numeric suffix gives its number, and any other name
                // gives -1.
                if (openValueName == "OPEN")
                    return 0;

                int index;
                if (int.TryParse(openValueName.Substring(4), out index))
                    return index;

                return -1;
            }
        }
    }
}
