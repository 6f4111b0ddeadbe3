namespace ExcelFlow
{
    /// <summary>
    /// The add-in that the VSTO runtime created, for the classes that need its Application and settings.
    /// </summary>
    public static class Globals
    {
        public static ThisAddIn ThisAddIn { get; set; }
    }
}
