/*
 * Lists the languages the program offers and picks the configured one.
 */
namespace ObnoTec.Models
{
    using System;
    using System.Linq;
    using ObnoTecServer;

    /// <summary>
    /// An id paired with its display name.
    /// </summary>
    public class Language
    {
        public Language(String id, String name)
        {
            Id = id;
            Name = name;
        }

        public String Id { get; private set; }

        public String Name { get; private set; }
    }

    /// <summary>
    /// The languages the program's texts exist in (src/Resources/Strings.{Id}.xaml).
    /// </summary>
    public static class LanguageHelper
    {
        public static Language[] Languages { get; } =
        {
            new Language("en", "English"),
            new Language("de", "Deutsch"),
        };

        public static Language GetCurrentLanguage()
        {
            // Ids match exactly and case-sensitively; an unknown or empty setting, such as "DE",
            // gives English, the first entry.
            return Languages.FirstOrDefault(l => l.Id == App.Config.Language) ?? Languages[0];
        }
    }
}
