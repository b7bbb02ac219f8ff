/*
 * Pairs a cutscene's file with its text, one pair per CutScene element in the level XML.
 */
namespace TreeSuitEngine
{
    public struct CutsceneInfo
    {
        public string File;
        public string Text;

        public CutsceneInfo(string file, string text)
        {
            File = file;
            Text = text;
        }
    }
}
