using System;

namespace ApplicationCommon.Localization
{
    /// <summary>
    /// One translated text: the singular form and the two plural forms.
    /// </summary>
    public class Resource
    {
        public string IdentityName { get; set; }
        public string Text_0 { get; set; }
        public string Text_1 { get; set; }
        public string Text_2 { get; set; }

        /// <summary>
        /// Picks the form of the text for count. Each Numbers_Text_N is a comma-separated list:
        /// "=n" matches the count n exactly and wins at once; any other item matches a count that
        /// ends with its digits, and the longest such ending wins. With no match the last form is
        /// used, and an empty form falls back to Text_0. Polish: "=1", "2,3,4", "12,13,14".
        /// </summary>
        public string GetCorrectString(string numbers_Text_0, string numbers_Text_1, string numbers_Text_2, int count)
        {
            string number = Math.Abs((long)count).ToString();
            string[] rules = { numbers_Text_0, numbers_Text_1, numbers_Text_2 };
            int form = 2;
            int longestEnding = 0;

            for (int i = 0; i < rules.Length; i++)
            {
                foreach (string item in (rules[i] ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (item.StartsWith('='))
                    {
                        if (item.Substring(1) == number)
                            return formText(i);
                    }
                    else if (number.EndsWith(item) && item.Length > longestEnding)
                    {
                        form = i;
                        longestEnding = item.Length;
                    }
                }
            }
            return formText(form);
        }

        private string formText(int form)
        {
            string text = form == 0 ? Text_0 : form == 1 ? Text_1 : Text_2;
            return string.IsNullOrEmpty(text) ? Text_0 : text;
        }
    }
}
