/*
 * Keeps one process-wide manager that loads a Settings object from RENBEVIAUtils.SettingsFile on
 * first use and caches it. GetSettings and GetSettingsAsString share that cache, returning either
 * the plain string or EncryptedSettings. SetSettings passes new text to Save on the cached object,
 * loading it first if needed. Load and save failures are rethrown as a new Exception wrapping the
 * original.
 */
using System;


namespace RENBEVIA.Shared
{
    interface ISettingsManager
    {
        string GetSettingsAsString( bool encrypted );
        void SetSettings( string settings, bool encrypted );
    }

    internal class SettingsManager : ISettingsManager
    {
        /// <summary>
        /// Created during type initialization, so GetInstance never returns null.
        /// </summary>
        private static SettingsManager _mgr = new SettingsManager();
        private Settings mySettings;

        public static SettingsManager GetInstance()
        {
            return _mgr;
        }

        public Settings GetSettings()
        {
            return getSettings();
        }

        public string GetSettingsAsString( bool encrypted )
        {
            mySettings = getSettings();

            if ( !encrypted )
                return mySettings.GetSettingsString();
            else
                return mySettings.EncryptedSettings;
        }

        public void SetSettings( string settings, bool encrypted )
        {
            try
            {
                // With nothing cached, getSettings opens the file first, so a failed open reaches
                // the caller wrapped twice, as "getSettings Failed!" inside "SetSettings Failed!".
                getSettings().Save( RENBEVIAUtils.SettingsFile, settings, encrypted );                

            }
            catch ( Exception e )
            {
                throw new Exception( "SetSettings Failed!", e );
            }

        }

        private Settings getSettings()
        {
            if ( mySettings == null )
            {
                try
                {
                    // The new object is cached before Open, and a failed open drops it again, so
                    // the next call tries the file again.
                    mySettings = new Settings();
                    mySettings.OSVersion = RENBEVIAUtils.GetOSVersionAsString();                                    

                    mySettings.Open( RENBEVIAUtils.SettingsFile, true );
                }
                catch ( Exception e )
                {
                    mySettings = null;
                    throw new Exception( "getSettings Failed!", e );
                }
            }
            return mySettings;
        }
    }
}
