using System.Globalization;

namespace FtpBuilder;

/// <summary>
/// Interface language. It follows Windows ("Auto"), or the user picks English or Polish. The Polish texts are in
/// Loc.Pl.cs; the web app gets them through WebTexts.
/// </summary>
public static partial class L
{
    private static string _language = "auto";

    /// <summary>"auto", "en" or "pl"</summary>
    public static string Language
    {
        get => _language;
        set
        {
            _language = value is "en" or "pl" ? value : "auto";
            Polish = _language == "pl"
                || (_language == "auto" && CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pl");
            Culture = CultureInfo.GetCultureInfo(Polish ? "pl-PL" : "en-US");
            Version++;
        }
    }

    public static bool Polish { get; private set; }

    // Culture used to format numbers and dates in the interface language.
    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en-US");

    /// <summary>Bumped on every language change.</summary>
    public static int Version { get; private set; }

    public static string T(string english)
        => Polish ? PolishText(english) : english;

    internal static string PolishText(string english)
        => Pl.GetValueOrDefault(english, english);

    /// <summary>Translates a format string and fills it in with the interface culture.</summary>
    public static string T(string english, params object[] args)
        => string.Format(Culture, T(english), args);

    // English uses the singular for 1 and the plural otherwise; Polish has three forms: one, a few, many.
    public static string Count(int n, string singular, string plural)
    {
        if (!Polish || !PlForms.TryGetValue(plural, out var forms))
            return n + " " + (n == 1 ? singular : plural);
        var rem10 = n % 10;
        var teen = n % 100 is >= 12 and <= 14;
        return n + " " + (n == 1 ? forms.One : (rem10 is >= 2 and <= 4 && !teen) ? forms.Few : forms.Many);
    }

    /// <summary>A workout category name; a category can have its own Polish form under "category:".</summary>
    public static string Category(string category)
        => Polish && Pl.TryGetValue("category:" + category, out var translated) ? translated : T(category);

    /// <summary>A plan phase label like "Build 5" or "Taper" – the word and the number translate separately.</summary>
    public static string WeekLabel(string label)
    {
        if (!Polish)
            return label;
        var space = label.LastIndexOf(' ');
        if (space > 0 && int.TryParse(label[(space + 1)..], out var number)
                      && label[..space] is "Base" or "Build" or "Peak")
            return $"{T(label[..space])} {number}";
        return T(label);
    }

    /// <summary>Texts built at run time: an exact translation, or else a translated part before ": " with the rest
    /// kept as it is.</summary>
    public static string Dynamic(string text)
    {
        if (!Polish)
            return text;
        if (Pl.TryGetValue(text, out var exact))
            return exact;
        var colon = text.IndexOf(": ", StringComparison.Ordinal);
        return colon > 0 && Pl.TryGetValue(text[..colon], out var prefix) ? prefix + text[colon..] : text;
    }

    /// <summary>Translated descriptions of built-in workouts, computed once per text.</summary>
    private static readonly Dictionary<string, string> DescriptionCache = [];

    /// <summary>A built-in workout's description in the current language: an exact translation where one exists,
    /// otherwise a translation from the templates, otherwise the English text. English mode returns the description
    /// untouched.</summary>
    public static string Description(Workout workout)
    {
        var english = workout.Description;
        if (!Polish || english.Length == 0)
            return english;
        if (!DescriptionCache.TryGetValue(english, out var translated))
            DescriptionCache[english] = translated = TranslateDescription(english);
        return translated;
    }

    private static string TranslateDescription(string text)
    {
        if (Pl.TryGetValue(text, out var exact))
            return exact;
        var longVersion = PlLongVersion.Match(text);
        if (longVersion.Success)
        {
            var base_ = TranslateDescription(longVersion.Groups[1].Value);
            return base_ == longVersion.Groups[1].Value ? text
                : base_ + string.Format(PlLongVersionText, longVersion.Groups[2].Value);
        }
        foreach (var (prefix, replacement) in PlDescriptionStarts)
        {
            if (text.StartsWith(prefix, StringComparison.Ordinal))
            {
                // No translation for the rest: the entry as-is is better than a half-translated one.
                var rest = TranslateDescription(text[prefix.Length..]);
                return rest == text[prefix.Length..] ? text : replacement + rest;
            }
        }
        foreach (var (regex, replacement) in PlDescriptions)
        {
            if (regex.IsMatch(text))
                return regex.Replace(text, replacement);
        }
        return text;
    }

    public static string Day(int day) => T(PlanGenerator.DayNames[day]);
    public static string LongDay(int day) => T(PlanGenerator.LongDayNames[day]);

    public static string DayTo(int day) => Polish ? PlDaysTo[day] : PlanGenerator.LongDayNames[day];

    public static string Cap(string text)
        => text.Length == 0 ? text : char.ToUpper(text[0], Culture) + text[1..];

    /// <summary>The Polish texts for the web app: exact texts, noun forms, day names and the translated descriptions
    /// of built-in workouts.</summary>
    public static object WebTexts()
    {
        var was = Language;
        Language = "pl";
        var descriptions = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var workout in WorkoutLibrary.All)
        {
            if (workout.Description.Length > 0 && Description(workout) != workout.Description)
                descriptions[workout.Description] = Description(workout);
        }
        Language = was; // back to the language used before
        return new
        {
            note = "Polish texts of FTPBuilder for the web app. Generated from windows/Loc.Pl.cs with "
                + "FTPBuilder.exe --make-web-texts web/pl.json - do not edit by hand.",
            text = new SortedDictionary<string, string>(Pl, StringComparer.Ordinal),
            forms = PlForms.ToDictionary(f => f.Key, f => new[] { f.Value.One, f.Value.Few, f.Value.Many }),
            days = PlDaysTo,
            workouts = descriptions,
        };
    }
}
