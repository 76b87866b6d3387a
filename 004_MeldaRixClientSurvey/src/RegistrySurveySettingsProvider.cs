/*
 * Stores the survey opt-out flag and last completion time as string values under a per-user
 * registry key. Load reads both into the properties, falling back to false and DateTime.MinValue
 * when the key is missing or a value does not parse, and rewrites bad values through Save. Save
 * creates the key if it does not exist.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace MeldaRix.Client.Survey
{
    public class RegistrySurveySettingsProvider : ISurveySettingsProvider
    {
        private const string RegistrySubKeyPath = @"Software\Obrotro\MeldaRix\Survey";
        private const string NpsOptOutValueName = "NpsOptOut";
        private const string NpsLastTakenValueName = "NpsLastTaken";
        
        public bool NpsOptOut { get; set; }
        public DateTime NpsLastTaken { get; set; }

        /// <summary>
        /// Loading here means the properties hold the stored values as soon as the object is built.
        /// </summary>
        public RegistrySurveySettingsProvider(bool loadNow = true)
        {
            // Load current settings from registry, if there are any.
            this.Load();
        }

        /// <summary>
        /// Synchronized locks on the instance, so a Load on the timer thread and a Save on another
        /// thread do not interleave. The lock is reentrant, so a Save called from inside Load does
        /// not block.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Save()
        {
            using (var subKey = Registry.CurrentUser.CreateSubKey(RegistrySubKeyPath))
            {
                subKey.SetValue(NpsOptOutValueName, NpsOptOut.ToString(), RegistryValueKind.String);
                // Written in the current culture's format, which LoadNpsLastTaken parses back with
                // the same culture.
                subKey.SetValue(NpsLastTakenValueName, NpsLastTaken.ToString(DateTimeFormatInfo.CurrentInfo), RegistryValueKind.String);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Load()
        {
            using (var subKey = Registry.CurrentUser.OpenSubKey(RegistrySubKeyPath))
            {
                // A missing key means nothing was ever saved, so the defaults apply and nothing is
                // written.
                if (subKey == null)
                {
                    this.NpsOptOut = false;
                    this.NpsLastTaken = DateTime.MinValue;

                    return;
                }

                this.LoadNpsOptOut(subKey);
                this.LoadNpsLastTaken(subKey);
            }
        }

        private void LoadNpsOptOut(RegistryKey subKey)
        {
            if (subKey == null)
            {
                throw new ArgumentNullException("subKey");
            }

            try
            {
                // A missing value reads as null, which Convert.ToBoolean turns into false without
                // throwing. Only text other than True or False raises FormatException.
                var strValue = subKey.GetValue(NpsOptOutValueName) as string;
                this.NpsOptOut = Convert.ToBoolean(strValue);
            }
            catch (FormatException)
            {
                // Invalid value found in registry.
                // Reset value to false, and save new value.
                NpsOptOut = false;
                Save();
            }
        }

        private void LoadNpsLastTaken(RegistryKey subKey)
        {
            if (subKey == null)
            {
                throw new ArgumentNullException("subKey");
            }

            try
            {
                var strValue = subKey.GetValue(NpsLastTakenValueName) as string;
                // A missing value reads as null, which Convert.ToDateTime turns into
                // DateTime.MinValue, so a never-taken survey looks infinitely old.
                this.NpsLastTaken = Convert.ToDateTime(strValue);
            }
            catch (FormatException)
            {
                // Invalid value found in registry.
                // Reset value to the minimum date, and save new value.
                NpsLastTaken = DateTime.MinValue;
                Save();
            }
        }
    }
}
