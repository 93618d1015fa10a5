using System.Collections.Generic;

namespace ApplicationCommon.Localization
{
    /// <summary>
    /// The translated texts of one language, as stored in LiteDB; Name is the two-letter language
    /// name the store keys it by.
    /// </summary>
    public class Culture
    {
        public int Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// The plural rules of the language, one list for each form of a text (Text_0, Text_1,
        /// Text_2); see Resource.GetCorrectString.
        /// </summary>
        public string Numbers_Text_0 { get; set; }
        public string Numbers_Text_1 { get; set; }
        public string Numbers_Text_2 { get; set; }

        public List<Resource> Resources { get; set; } = new List<Resource>();
    }
}
