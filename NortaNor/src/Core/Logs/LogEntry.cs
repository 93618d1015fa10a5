/*
 * Plain data record for one log line, with settable properties and no logic.
 */
namespace NortaNor.Core.Logs
{
    public class LogEntry
    {
        public string Id { get; set; }
        public DateTime Date { get; set; }
        public string Level { get; set; }
        public string Logger { get; set; }
        public string Message { get; set; }
    }
}
