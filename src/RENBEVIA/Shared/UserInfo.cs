/*
 * Holds two strings, a password and a token, each starting as String.Empty and exposed through
 * plain get and set properties with no checks.
 */
using System;

namespace RENBEVIA.Shared
{
    internal class UserInfo
    {

        private string globalPassword = String.Empty;
        private string youtubeToken = String.Empty;

        public string YoutubeToken
        {
            get { return youtubeToken; }
            set { youtubeToken = value; }
        }

        public string Password { get => globalPassword; set => globalPassword = value; }
    }
}
