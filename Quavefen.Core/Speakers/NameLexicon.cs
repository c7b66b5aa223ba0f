/*
 * Guesses a speaker's presentation from the words of a display name and recognises names that
 * stand for narration, using fixed word sets compared case-insensitively with ordinal rules. Guess
 * makes two passes over the same tokens: the first looks only at titles and role nouns, the second
 * only at given names, so a title anywhere outranks a given name earlier in the name. IsNarrator
 * works separately and compares the whole trimmed name rather than tokens. No state changes after
 * the sets are built.
 */
namespace Quavefen.Core.Speakers;

/// <summary>
/// Gender hints from a name, and names that mean narration. Matching is on whole tokens, never substrings:
/// a name is split on spaces, hyphens, dots, commas and apostrophes.
/// </summary>
public static class NameLexicon
{
    /// <summary>
    /// Ordinal comparison does not treat "ü" and "ue" as equal, so umlaut names are listed in both
    /// spellings. Entries that appear twice in an initializer are simply not added a second time,
    /// because HashSet.Add returns false rather than throwing.
    /// </summary>
    private static readonly HashSet<string> Male = new(StringComparer.OrdinalIgnoreCase)
    {
        "aaron","adam","adrian","albert","alexander","alfred","andreas","andrew","anthony","anton","armin","arthur","axel",
        "ben","benedikt","benjamin","bernd","bill","bob","boris","brian","bruce","bruno","carl","carlos","charles","chris","christian","christoph","claus",
        "daniel","david","dennis","dieter","dirk","dominik","edgar","edward","elias","emil","eric","erik","ernst","felix","florian","frank","franz","fred","friedrich","fritz",
        "gabriel","george","georg","gerhard","günter","guenter","gustav","guybrush","hans","harald","harry","heinrich","heinz","helmut","henry","herbert","hermann","holger","horst","hugo",
        "ian","igor","ingo","jack","jacob","jakob","james","jan","jason","jens","jeremy","joachim","joe","johann","johannes","john","jonas","jonathan","jörg","joerg","josef","joseph","julian","jürgen","juergen",
        "kai","karl","keith","ken","kevin","klaus","konrad","kurt","lars","leon","leonard","lothar","louis","luca","lucas","ludwig","lukas","manfred","marcel","marco","marcus","mario","mark","markus","martin","matthias","max","maximilian","michael","mike","moritz",
        "nick","nicholas","niklas","nils","noah","norbert","oliver","oscar","oskar","otto","patrick","paul","peter","philip","philipp","rainer","ralf","raphael","richard","robert","roland","rolf","roman","rudolf","rüdiger","sam","samuel","sascha","sebastian","simon","stefan","steffen","stephan","steve","steven","sven",
        "thomas","tim","timo","tobias","tom","torsten","uwe","victor","viktor","volker","walter","werner","wilhelm","william","wolfgang","zack",
        // Franchise and game characters.
        "herman","jim","tony","rick","morty","bernard","duncan","geralt","link","mario","luigi","joel","nathan","ethan","logan","owen","ryan","sean","vincent","wesley","dean","sam","frodo","gandalf","aragorn","harold","tommy","warren","corey","cyrus","yves","gunter","buddy","jeff","nigel","stan","larry","sandor"
    };

    /// <summary>
    /// A token found in both this set and the male set is treated as ambiguous by Guess and
    /// skipped.
    /// </summary>
    private static readonly HashSet<string> Female = new(StringComparer.OrdinalIgnoreCase)
    {
        "abigail","ada","agnes","alexandra","alice","alina","amanda","amelie","amy","andrea","angela","angelika","anja","anke","anna","anne","annika","antje",
        "astrid","barbara","beate","bettina","bianca","birgit","brigitte","carina","carla","carmen","caroline","charlotte","chloe","christa","christina","christine",
        "claire","clara","claudia","cora","cornelia","daniela","diana","doris","dorothea","edith","elena","elisabeth","elizabeth","ella","ellen","elke","emily","emma","erika","eva",
        "franziska","frieda","gabriele","gertrud","gisela","greta","gudrun","hanna","hannah","heidi","heike","helen","helena","helga","hilde","ilse","ines","inge","ingrid","irene","iris","isabel","isabella",
        "jana","jane","janina","jennifer","jessica","johanna","josephine","judith","julia","juliane","jutta","karin","karla","katharina","kate","katherine","kathrin","katja",
        "kerstin","kim","klara","laura","lea","lena","lina","linda","lisa","lotte","louise","luisa","lydia","magdalena","maja","manuela","mara","margarete","maria","marie","marina","marion","martha","martina","mary","melanie","mia","michelle","miriam","monika",
        "nadine","natalie","nicole","nina","nora","olivia","paula","petra","rebecca","regina","renate","rita","rosa","ruth","sabine","sabrina","sandra","sara","sarah","silke","silvia","simone","sofia","sophia","sophie","stefanie","stephanie","susanne","svenja","tanja","theresa","ulrike","ursula","ute","valentina","vanessa","vera","veronika","victoria","viktoria","yvonne","zoe",
        // Franchise and game characters.
        "elaine","lara","ellie","tifa","aerith","zelda","peach","samus","clementine","rose","lily","grace","ruby","alyx","jill","claire","ciri","yennefer","triss","hermione","ginny","molly","leia","rey","padme","jeanne","zoya","brenna","noelle","noëlle","erin","xeraphina","sandy"
    };

    /// <summary>
    /// Titles and forms of address, checked together with the German role nouns in Guess's first
    /// pass.
    /// </summary>
    private static readonly HashSet<string> MaleTitles = new(StringComparer.OrdinalIgnoreCase)
    {
        "mr","mister","herr","sir","lord","king","könig","koenig","prince","prinz","father","vater","papa","dad","brother","bruder","uncle","onkel","grandpa","opa","großvater","grossvater","boy","junge","mann","man","monsieur","señor","senor","don","baron","graf","count","duke","herzog","kaiser","emperor","mönch","monk","priester","priest","pater","bursche","knecht","sohn","son","gentleman","wizard","zauberer"
    };

    private static readonly HashSet<string> FemaleTitles = new(StringComparer.OrdinalIgnoreCase)
    {
        "mrs","ms","miss","frau","fräulein","lady","madam","madame","queen","königin","koenigin","princess","prinzessin","mother","mutter","mama","mom","mum","sister","schwester","aunt","tante","grandma","oma","großmutter","grossmutter","girl","mädchen","maedchen","señora","senora","doña","baroness","gräfin","countess","duchess","herzogin","kaiserin","empress","nonne","nun","tochter","daughter","witch","hexe","zauberin","sorceress","dame","wirtin","bäuerin","magd"
    };

    /// <summary>
    /// German occupational and family nouns in their masculine forms; they count as titles in
    /// Guess.
    /// </summary>
    private static readonly HashSet<string> GermanMaleRoles = new(StringComparer.OrdinalIgnoreCase)
    {
        "inspektor","kommissar","polizist","wachmann","wächter","soldat","hauptmann","leutnant","kapitän","kaufmann","händler","wirt","bauer","schmied","fischer","jäger","lehrer","professor","doktor","arzt","pfarrer","bürgermeister","ritter","magier","zauberer","dieb","räuber","pirat","matrose","diener","butler","gärtner","koch","bäcker","fremder","alter","greis","sheriff","detektiv","verkäufer","bote","mönch","vater","großvater","onkel","bruder","sohn","sekretär","sekretaer","ansager","beamter","astronaut","postbote","bibliothekar","nachbar","hacker"
    };
    /// <summary>
    /// Feminine counterparts, mostly the "-in" forms, which have to be listed separately because
    /// matching is on whole tokens.
    /// </summary>
    private static readonly HashSet<string> GermanFemaleRoles = new(StringComparer.OrdinalIgnoreCase)
    {
        "inspektorin","kommissarin","polizistin","wächterin","soldatin","kapitänin","händlerin","wirtin","bäuerin","schmiedin","jägerin","lehrerin","professorin","doktorin","ärztin","bürgermeisterin","magierin","zauberin","diebin","piratin","dienerin","köchin","fremde","alte","verkäuferin","botin","nonne","hexe","mutter","großmutter","tante","schwester","tochter","frau","dame","detektivin","sekretärin","ansagerin","beamtin","astronautin","bibliothekarin","nachbarin","chefin","exfreundin","freundin"
    };
    /// <summary>
    /// Entries such as "voice over" contain a space, so they can match only through IsNarrator's
    /// whole-name comparison and never as a Guess token.
    /// </summary>
    private static readonly HashSet<string> NarratorNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "narrator","erzähler","erzaehler","erzählerin","narration","erzählung","voice over","voiceover","stimme"
    };

    /// <summary>
    /// Surrounding whitespace and any trailing dots or colons are removed first, so "Erzähler:" and
    /// "Narrator." both match.
    /// </summary>
    public static bool IsNarrator(string name) => NarratorNames.Contains(name.Trim().TrimEnd('.', ':'));

    /// <summary>
    /// A title or role in any token decides first (for example "Mr Boss" or "Herr Kommissar"); otherwise the
    /// first token that is only a male or only a female name.
    /// </summary>
    public static (Presentation Presentation, string Reason) Guess(string name)
    {
        // Apostrophes become separators too, and empty pieces are dropped; an empty or
        // separator-only name gives no tokens and ends at the final Unknown result.
        var tokens = name.Replace("'", " ").Split([' ', '-', '.', ','], StringSplitOptions.RemoveEmptyEntries);
        // Tokens are visited in order, so the first token that is a title decides: "Frau Doktor"
        // gives Female from "frau" even though "doktor" is a male role.
        foreach (var token in tokens)
        {
            // The male sets are tested before the female ones, so a token listed on both sides
            // would count as male.
            if (MaleTitles.Contains(token) || GermanMaleRoles.Contains(token)) return (Presentation.Male, "title");
            if (FemaleTitles.Contains(token) || GermanFemaleRoles.Contains(token)) return (Presentation.Female, "title");
        }
        // Reached only when no token is a title or role, for example "Guybrush Threepwood", which
        // gives Male from "guybrush".
        foreach (var token in tokens)
        {
            var male = Male.Contains(token);
            var female = Female.Contains(token);
            // Only a token that is in exactly one of the two name sets decides; otherwise the loop
            // moves on to the next token.
            if (male && !female) return (Presentation.Male, "name");
            if (female && !male) return (Presentation.Female, "name");
        }
        // The reason strings "title", "name" and "none" tell callers which tier produced the
        // result.
        return (Presentation.Unknown, "none");
    }
}
