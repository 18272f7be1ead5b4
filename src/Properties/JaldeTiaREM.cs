namespace lanriNor.Properties
{
    /// <summary>
    /// Images that code hands to a window by name.
    /// </summary>
    internal class JaldeTiaREM
    {
        internal static string IMPORTICON
        {
            get { return "pack://application:,,,/Resources/Record.png"; }
        }
    }
}
