/*
 * Holds the app identity sent with each analytics hit and derives an application id from the name
 * and the Teams flag.
 */
namespace Velretra.Base.Analytics
{
    public class AnalyticsAppInfo {
        public string Name { get; set; }
        public bool IsTeams { get; set; }
        public string ApplicationId
        {
            get
            {
                // One special-cased name only gains "Teams"; any other, such as "Foo", becomes
                // "FooWin" or "FooWinTeams".
                if (Name == "Gyazowin")
                {
                    return IsTeams ? Name + "Teams" : Name;
                }
                return IsTeams ? Name + "WinTeams" : Name + "Win";
            }
        }
        public string Version { get; set; }
        public string UserAgent { get; set; }
    }
}
