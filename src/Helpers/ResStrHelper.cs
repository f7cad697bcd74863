using System.Resources;

namespace Quest.DataCompare.PL.Helpers
{
    /// <summary>
    /// Reads the library's strings from the resource file embedded in it (Properties\Strings.resx).
    /// </summary>
    public static class ResStrHelper
    {
        private static readonly ResourceManager s_resources =
            new ResourceManager("Quest.DataCompare.PL.Properties.Strings", typeof(ResStrHelper).Assembly);

        public static string GetResString(string key)
        {
            return s_resources.GetString(key);
        }
    }
}
