namespace NortaNor.Core.StatusBar
{
    /// <summary>
    /// One message of the status bar. The context menu binds DateTime, Text and Light by name; the
    /// light is green for a success, red for a failure and gray for a plain notice.
    /// </summary>
    public class StatusBarRecord
    {
        public StatusBarRecord(string text, bool? isSuccess)
        {
            DateTime = DateTime.Now;
            Text = text;
            Light = isSuccess switch
            {
                true => Colors.Green,
                false => Colors.Red,
                null => Colors.Gray
            };
        }

        public DateTime DateTime { get; set; }
        public string Text { get; set; }
        public Color Light { get; set; }
    }
}
