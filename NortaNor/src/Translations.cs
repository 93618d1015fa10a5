/*
 * Holds translation data as plain settable properties. A Translations object names up to three
 * languages, each with a price and an optional id, and carries a list of rows. Each
 * translationsList row stores one text per language column under a numeric key.
 */
using System.Collections.Generic;

namespace NortaNor
{
    /// <summary>
    /// Each numbered language slot is made of three properties that share its number: a name, a
    /// price and an id.
    /// </summary>
    public class Translations
    {
        public long Language1Price {  get; set; }
        public long Language2Price { get; set; }
        public long Language3Price { get; set; }
        /// <summary>
        /// The property shares its name with its element type, which C# allows. The list is not
        /// initialized here, so it stays null until assigned.
        /// </summary>
        public List<translationsList> translationsList {  get; set; }
        public string Language3 { get; set; }
        public string Language1 {  get; set; }
        public string Language2 { get; set; }
        /// <summary>
        /// The ids are nullable, so a slot can have a name and a price without an id.
        /// </summary>
        public long? Language1Id {  get; set; }
        public long? Language2Id { get; set; }
        public long? Language3Id { get; set; }
    }
    /// <summary>
    /// Holds one row per translated text. Each language has its own string property rather than an
    /// entry in a dictionary, so supporting another language means adding a property.
    /// </summary>
    public class translationsList
    {
        public long Id { get; set; }
        public long TranslationKey { get; set; }
        public string English { get; set; }
        public string German { get; set; }
        public string Polish { get; set; }
        public string French { get; set; }
        public string Italian { get; set; }
        public string Turkish { get; set; }
        public string ChineseMandarin { get; set; }
        public string Bosnian { get; set; }
        public string Catalan { get; set; }
        public string Croatian { get; set; }
        public string Czech { get; set; }
        public string Danish { get; set; }
        public string Dutch { get; set; } 
        /// <summary>
        /// Dutch, Norwegk and Swedish each have a second column alongside the first.
        /// </summary>
        public string Dutch2 { get; set; }
        public string Estonian { get; set; }
        public string Finnish { get; set; }
        public string Greek { get; set; }
        public string Hungarian { get; set; }
        public string Icelandic { get; set; }
        public string Irish { get; set; }
        public string Latvian { get; set; }
        public string Lithuania { get; set; }
        public string Maltese { get; set; }
        public string Norwegk { get; set; }
        public string Norwegk2 { get; set; }
        public string Portuguese { get; set; }
        public string Romanian { get; set; }
        public string Russian { get; set; }
        public string Serbian{ get; set; }
        public string Slovak { get; set; }
        public string Slovenian { get; set; }
        public string Spanish { get; set; }
        public string Swedish { get; set; }
        public string Swedish2 { get; set; }
        public long TranslationCorrect { get; set; }
    }
}
