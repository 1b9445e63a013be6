// Stand-in for the COM type library LVXHELPERLib of the translation engine: a plain class with
// the two members that the add-in calls, keeping what they are given.
namespace LVXHELPERLib
{
    public class XlateHelperClass
    {
        private string enginePair;
        private string enginePrefs;
        private int modeHTML;

        public void SetEnginePairAndPrefs(string pair, string prefs)
        {
            enginePair = pair;
            enginePrefs = prefs;
        }

        public void SetModeHTML(int mode)
        {
            modeHTML = mode;
        }
    }
}
