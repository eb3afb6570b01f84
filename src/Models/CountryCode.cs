/*
 * Holds country telephone dial-code data and one shared, static list of countries. Each instance
 * carries a display name, a dial code with no plus sign, a flag emoji and a two-letter region
 * code. Read-only properties build display strings from those values each time they are read, so a
 * change to a setter shows up at once in every derived string. The list is created once, the first
 * time the class is used, and every caller gets that same list instance. United States is placed
 * first and the remaining entries follow in alphabetical order by name, so anything that shows the
 * list in its stored order gets that order as the default.
 */
using System.Collections.Generic;

namespace QuadeLia.Models
{
    /// <summary>
    /// Plain mutable data holder with no constructor logic and no validation in its setters. Any of
    /// the four stored strings can be null or empty. String interpolation turns a null value into
    /// an empty piece of text, so the derived labels still come out, just with gaps. FlagUrl is the
    /// only property that checks its input first, returning an empty string when Iso2 is null or
    /// empty. Equality is the default reference equality, so two instances with identical values
    /// are still different objects.
    /// </summary>
    public class CountryCode
    {
        /// <summary>
        /// Human-readable country name. DisplayText places it between the flag and the bracketed
        /// code. It is also the key that orders AllCountries after the leading United States entry.
        /// Several countries share one dial code, so the name is what tells their labels apart in a
        /// picker.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Stored as bare digits because FormattedCode and DisplayText add the plus sign
        /// themselves. Storing "+44" would render as "(++44)". The value is not unique across the
        /// list: eleven entries, from United States and Canada to several Caribbean states, all use
        /// "1". A lookup on this field alone cannot identify a country. A first-match search for
        /// "1" over AllCountries returns United States only because that entry is placed first.
        /// </summary>
        public string Code { get; set; }       // dial code, e.g. "1"
        /// <summary>
        /// Used by DisplayText and nothing else. FlagUrl is built from Iso2, not from this value.
        /// If one of the two is edited without the other, the emoji in the text label and the flag
        /// image can show different countries.
        /// </summary>
        public string Flag { get; set; }       // flag emoji, e.g. "🇺🇸"
        /// <summary>
        /// Two-letter region code in upper case. FlagUrl lowercases it and puts it into the image
        /// path, so "GB" becomes "gb" in the URL. When the code is null or empty, FlagUrl returns
        /// an empty string instead of a path with a missing segment. Any consumer that binds an
        /// image to FlagUrl should therefore handle an empty value.
        /// </summary>
        public string Iso2 { get; set; }       // ISO 3166-1 alpha-2, e.g. "US"

        /// <summary>
        /// Computed on every read from the current Code, so it always matches the latest setter
        /// value. For example, Code "44" gives "(+44)" and Code "1" gives "(+1)". A null or empty
        /// Code gives "(+)". The same text, minus the parentheses logic being shared, is written
        /// out again inside DisplayText rather than read from here. Changing this format does not
        /// change DisplayText.
        /// </summary>
        public string FormattedCode => $"(+{Code})";

        // FlagCDN PNG URL
        public string FlagUrl => string.IsNullOrEmpty(Iso2)
            ? "" : $"https://flagcdn.com/24x18/{Iso2.ToLower()}.png";

        /// <summary>
        /// Joins three parts, each separated by a single space: flag, name, then the bracketed
        /// code. For example, the Germany entry yields "🇩🇪 Germany (+49)". With a null Flag the
        /// result starts with a space, as in " Germany (+49)". It is built fresh on each read, so
        /// edits to Flag, Name or Code appear the next time it is read. The bracket-and-plus form
        /// here is typed out separately from FormattedCode, so the two formats must be changed
        /// together if they are meant to stay in step.
        /// </summary>
        public string DisplayText => $"{Flag} {Name} (+{Code})";

        /// <summary>
        /// Static getter-only property with an initializer. The list is built once, and the
        /// property cannot be pointed at a different list. The List itself and every CountryCode in
        /// it stay mutable, though. Adding, removing, reordering or editing an entry changes what
        /// every other reader of AllCountries sees for the rest of the process. None of these
        /// operations are guarded, so concurrent changes from several threads are not coordinated.
        /// A caller that needs its own ordering or filtering should copy the entries rather than
        /// sort or change this list in place. Entries sharing the dial code "1" stay distinct by
        /// Name and Iso2.
        /// </summary>
        public static List<CountryCode> AllCountries { get; } = new()
        {
            new CountryCode { Name="United States",          Code="1",   Flag="🇺🇸", Iso2="US" },
            new CountryCode { Name="Afghanistan",            Code="93",  Flag="🇦🇫", Iso2="AF" },
            new CountryCode { Name="Albania",                Code="355", Flag="🇦🇱", Iso2="AL" },
            new CountryCode { Name="Algeria",                Code="213", Flag="🇩🇿", Iso2="DZ" },
            new CountryCode { Name="Andorra",                Code="376", Flag="🇦🇩", Iso2="AD" },
            new CountryCode { Name="Angola",                 Code="244", Flag="🇦🇴", Iso2="AO" },
            new CountryCode { Name="Argentina",              Code="54",  Flag="🇦🇷", Iso2="AR" },
            new CountryCode { Name="Armenia",                Code="374", Flag="🇦🇲", Iso2="AM" },
            new CountryCode { Name="Australia",              Code="61",  Flag="🇦🇺", Iso2="AU" },
            new CountryCode { Name="Austria",                Code="43",  Flag="🇦🇹", Iso2="AT" },
            new CountryCode { Name="Azerbaijan",             Code="994", Flag="🇦🇿", Iso2="AZ" },
            new CountryCode { Name="Bahamas",                Code="1",   Flag="🇧🇸", Iso2="BS" },
            new CountryCode { Name="Bahrain",                Code="973", Flag="🇧🇭", Iso2="BH" },
            new CountryCode { Name="Bangladesh",             Code="880", Flag="🇧🇩", Iso2="BD" },
            new CountryCode { Name="Barbados",               Code="1",   Flag="🇧🇧", Iso2="BB" },
            new CountryCode { Name="Belgium",                Code="32",  Flag="🇧🇪", Iso2="BE" },
            new CountryCode { Name="Belize",                 Code="501", Flag="🇧🇿", Iso2="BZ" },
            new CountryCode { Name="Benin",                  Code="229", Flag="🇧🇯", Iso2="BJ" },
            new CountryCode { Name="Bhutan",                 Code="975", Flag="🇧🇹", Iso2="BT" },
            new CountryCode { Name="Bolivia",                Code="591", Flag="🇧🇴", Iso2="BO" },
            new CountryCode { Name="Bosnia and Herzegovina", Code="387", Flag="🇧🇦", Iso2="BA" },
            new CountryCode { Name="Botswana",               Code="267", Flag="🇧🇼", Iso2="BW" },
            new CountryCode { Name="Brazil",                 Code="55",  Flag="🇧🇷", Iso2="BR" },
            new CountryCode { Name="Brunei",                 Code="673", Flag="🇧🇳", Iso2="BN" },
            new CountryCode { Name="Bulgaria",               Code="359", Flag="🇧🇬", Iso2="BG" },
            new CountryCode { Name="Burkina Faso",           Code="226", Flag="🇧🇫", Iso2="BF" },
            new CountryCode { Name="Burundi",                Code="257", Flag="🇧🇮", Iso2="BI" },
            new CountryCode { Name="Cambodia",               Code="855", Flag="🇰🇭", Iso2="KH" },
            new CountryCode { Name="Cameroon",               Code="237", Flag="🇨🇲", Iso2="CM" },
            new CountryCode { Name="Canada",                 Code="1",   Flag="🇨🇦", Iso2="CA" },
            new CountryCode { Name="Cape Verde",             Code="238", Flag="🇨🇻", Iso2="CV" },
            new CountryCode { Name="Central African Republic",Code="236",Flag="🇨🇫", Iso2="CF" },
            new CountryCode { Name="Chad",                   Code="235", Flag="🇹🇩", Iso2="TD" },
            new CountryCode { Name="Chile",                  Code="56",  Flag="🇨🇱", Iso2="CL" },
            new CountryCode { Name="Colombia",               Code="57",  Flag="🇨🇴", Iso2="CO" },
            new CountryCode { Name="Comoros",                Code="269", Flag="🇰🇲", Iso2="KM" },
            new CountryCode { Name="Congo",                  Code="242", Flag="🇨🇬", Iso2="CG" },
            new CountryCode { Name="Costa Rica",             Code="506", Flag="🇨🇷", Iso2="CR" },
            new CountryCode { Name="Croatia",                Code="385", Flag="🇭🇷", Iso2="HR" },
            new CountryCode { Name="Cuba",                   Code="53",  Flag="🇨🇺", Iso2="CU" },
            new CountryCode { Name="Cyprus",                 Code="357", Flag="🇨🇾", Iso2="CY" },
            new CountryCode { Name="Czech Republic",         Code="420", Flag="🇨🇿", Iso2="CZ" },
            new CountryCode { Name="Denmark",                Code="45",  Flag="🇩🇰", Iso2="DK" },
            new CountryCode { Name="Djibouti",               Code="253", Flag="🇩🇯", Iso2="DJ" },
            new CountryCode { Name="Dominican Republic",     Code="1",   Flag="🇩🇴", Iso2="DO" },
            new CountryCode { Name="East Timor",             Code="670", Flag="🇹🇱", Iso2="TL" },
            new CountryCode { Name="Ecuador",                Code="593", Flag="🇪🇨", Iso2="EC" },
            new CountryCode { Name="Egypt",                  Code="20",  Flag="🇪🇬", Iso2="EG" },
            new CountryCode { Name="El Salvador",            Code="503", Flag="🇸🇻", Iso2="SV" },
            new CountryCode { Name="Equatorial Guinea",      Code="240", Flag="🇬🇶", Iso2="GQ" },
            new CountryCode { Name="Eritrea",                Code="291", Flag="🇪🇷", Iso2="ER" },
            new CountryCode { Name="Estonia",                Code="372", Flag="🇪🇪", Iso2="EE" },
            new CountryCode { Name="Ethiopia",               Code="251", Flag="🇪🇹", Iso2="ET" },
            new CountryCode { Name="Fiji",                   Code="679", Flag="🇫🇯", Iso2="FJ" },
            new CountryCode { Name="Finland",                Code="358", Flag="🇫🇮", Iso2="FI" },
            new CountryCode { Name="France",                 Code="33",  Flag="🇫🇷", Iso2="FR" },
            new CountryCode { Name="Gabon",                  Code="241", Flag="🇬🇦", Iso2="GA" },
            new CountryCode { Name="Gambia",                 Code="220", Flag="🇬🇲", Iso2="GM" },
            new CountryCode { Name="Georgia",                Code="995", Flag="🇬🇪", Iso2="GE" },
            new CountryCode { Name="Germany",                Code="49",  Flag="🇩🇪", Iso2="DE" },
            new CountryCode { Name="Ghana",                  Code="233", Flag="🇬🇭", Iso2="GH" },
            new CountryCode { Name="Greece",                 Code="30",  Flag="🇬🇷", Iso2="GR" },
            new CountryCode { Name="Grenada",                Code="1",   Flag="🇬🇩", Iso2="GD" },
            new CountryCode { Name="Guatemala",              Code="502", Flag="🇬🇹", Iso2="GT" },
            new CountryCode { Name="Guinea",                 Code="224", Flag="🇬🇳", Iso2="GN" },
            new CountryCode { Name="Guinea-Bissau",          Code="245", Flag="🇬🇼", Iso2="GW" },
            new CountryCode { Name="Guyana",                 Code="592", Flag="🇬🇾", Iso2="GY" },
            new CountryCode { Name="Haiti",                  Code="509", Flag="🇭🇹", Iso2="HT" },
            new CountryCode { Name="Honduras",               Code="504", Flag="🇭🇳", Iso2="HN" },
            new CountryCode { Name="Hong Kong",              Code="852", Flag="🇭🇰", Iso2="HK" },
            new CountryCode { Name="Hungary",                Code="36",  Flag="🇭🇺", Iso2="HU" },
            new CountryCode { Name="Iceland",                Code="354", Flag="🇮🇸", Iso2="IS" },
            new CountryCode { Name="India",                  Code="91",  Flag="🇮🇳", Iso2="IN" },
            new CountryCode { Name="Indonesia",              Code="62",  Flag="🇮🇩", Iso2="ID" },
            new CountryCode { Name="Iraq",                   Code="964", Flag="🇮🇶", Iso2="IQ" },
            new CountryCode { Name="Ireland",                Code="353", Flag="🇮🇪", Iso2="IE" },
            new CountryCode { Name="Israel",                 Code="972", Flag="🇮🇱", Iso2="IL" },
            new CountryCode { Name="Italy",                  Code="39",  Flag="🇮🇹", Iso2="IT" },
            new CountryCode { Name="Jamaica",                Code="1",   Flag="🇯🇲", Iso2="JM" },
            new CountryCode { Name="Japan",                  Code="81",  Flag="🇯🇵", Iso2="JP" },
            new CountryCode { Name="Jordan",                 Code="962", Flag="🇯🇴", Iso2="JO" },
            new CountryCode { Name="Kazakhstan",             Code="7",   Flag="🇰🇿", Iso2="KZ" },
            new CountryCode { Name="Kenya",                  Code="254", Flag="🇰🇪", Iso2="KE" },
            new CountryCode { Name="Kiribati",               Code="686", Flag="🇰🇮", Iso2="KI" },
            new CountryCode { Name="Kuwait",                 Code="965", Flag="🇰🇼", Iso2="KW" },
            new CountryCode { Name="Kyrgyzstan",             Code="996", Flag="🇰🇬", Iso2="KG" },
            new CountryCode { Name="Laos",                   Code="856", Flag="🇱🇦", Iso2="LA" },
            new CountryCode { Name="Latvia",                 Code="371", Flag="🇱🇻", Iso2="LV" },
            new CountryCode { Name="Lebanon",                Code="961", Flag="🇱🇧", Iso2="LB" },
            new CountryCode { Name="Lesotho",                Code="266", Flag="🇱🇸", Iso2="LS" },
            new CountryCode { Name="Liberia",                Code="231", Flag="🇱🇷", Iso2="LR" },
            new CountryCode { Name="Libya",                  Code="218", Flag="🇱🇾", Iso2="LY" },
            new CountryCode { Name="Liechtenstein",          Code="423", Flag="🇱🇮", Iso2="LI" },
            new CountryCode { Name="Lithuania",              Code="370", Flag="🇱🇹", Iso2="LT" },
            new CountryCode { Name="Luxembourg",             Code="352", Flag="🇱🇺", Iso2="LU" },
            new CountryCode { Name="Madagascar",             Code="261", Flag="🇲🇬", Iso2="MG" },
            new CountryCode { Name="Malawi",                 Code="265", Flag="🇲🇼", Iso2="MW" },
            new CountryCode { Name="Malaysia",               Code="60",  Flag="🇲🇾", Iso2="MY" },
            new CountryCode { Name="Maldives",               Code="960", Flag="🇲🇻", Iso2="MV" },
            new CountryCode { Name="Mali",                   Code="223", Flag="🇲🇱", Iso2="ML" },
            new CountryCode { Name="Malta",                  Code="356", Flag="🇲🇹", Iso2="MT" },
            new CountryCode { Name="Marshall Islands",       Code="692", Flag="🇲🇭", Iso2="MH" },
            new CountryCode { Name="Mauritania",             Code="222", Flag="🇲🇷", Iso2="MR" },
            new CountryCode { Name="Mauritius",              Code="230", Flag="🇲🇺", Iso2="MU" },
            new CountryCode { Name="Mexico",                 Code="52",  Flag="🇲🇽", Iso2="MX" },
            new CountryCode { Name="Micronesia",             Code="691", Flag="🇫🇲", Iso2="FM" },
            new CountryCode { Name="Moldova",                Code="373", Flag="🇲🇩", Iso2="MD" },
            new CountryCode { Name="Monaco",                 Code="377", Flag="🇲🇨", Iso2="MC" },
            new CountryCode { Name="Mongolia",               Code="976", Flag="🇲🇳", Iso2="MN" },
            new CountryCode { Name="Montenegro",             Code="382", Flag="🇲🇪", Iso2="ME" },
            new CountryCode { Name="Morocco",                Code="212", Flag="🇲🇦", Iso2="MA" },
            new CountryCode { Name="Mozambique",             Code="258", Flag="🇲🇿", Iso2="MZ" },
            new CountryCode { Name="Myanmar",                Code="95",  Flag="🇲🇲", Iso2="MM" },
            new CountryCode { Name="Namibia",                Code="264", Flag="🇳🇦", Iso2="NA" },
            new CountryCode { Name="Nauru",                  Code="674", Flag="🇳🇷", Iso2="NR" },
            new CountryCode { Name="Nepal",                  Code="977", Flag="🇳🇵", Iso2="NP" },
            new CountryCode { Name="Netherlands",            Code="31",  Flag="🇳🇱", Iso2="NL" },
            new CountryCode { Name="New Zealand",            Code="64",  Flag="🇳🇿", Iso2="NZ" },
            new CountryCode { Name="Nicaragua",              Code="505", Flag="🇳🇮", Iso2="NI" },
            new CountryCode { Name="Niger",                  Code="227", Flag="🇳🇪", Iso2="NE" },
            new CountryCode { Name="Nigeria",                Code="234", Flag="🇳🇬", Iso2="NG" },
            new CountryCode { Name="Norway",                 Code="47",  Flag="🇳🇴", Iso2="NO" },
            new CountryCode { Name="Oman",                   Code="968", Flag="🇴🇲", Iso2="OM" },
            new CountryCode { Name="Pakistan",               Code="92",  Flag="🇵🇰", Iso2="PK" },
            new CountryCode { Name="Palau",                  Code="680", Flag="🇵🇼", Iso2="PW" },
            new CountryCode { Name="Palestine",              Code="970", Flag="🇵🇸", Iso2="PS" },
            new CountryCode { Name="Panama",                 Code="507", Flag="🇵🇦", Iso2="PA" },
            new CountryCode { Name="Papua New Guinea",       Code="675", Flag="🇵🇬", Iso2="PG" },
            new CountryCode { Name="Paraguay",               Code="595", Flag="🇵🇾", Iso2="PY" },
            new CountryCode { Name="Peru",                   Code="51",  Flag="🇵🇪", Iso2="PE" },
            new CountryCode { Name="Philippines",            Code="63",  Flag="🇵🇭", Iso2="PH" },
            new CountryCode { Name="Poland",                 Code="48",  Flag="🇵🇱", Iso2="PL" },
            new CountryCode { Name="Portugal",               Code="351", Flag="🇵🇹", Iso2="PT" },
            new CountryCode { Name="Qatar",                  Code="974", Flag="🇶🇦", Iso2="QA" },
            new CountryCode { Name="Romania",                Code="40",  Flag="🇷🇴", Iso2="RO" },
            new CountryCode { Name="Rwanda",                 Code="250", Flag="🇷🇼", Iso2="RW" },
            new CountryCode { Name="Saint Kitts and Nevis",  Code="1",   Flag="🇰🇳", Iso2="KN" },
            new CountryCode { Name="Saint Lucia",            Code="1",   Flag="🇱🇨", Iso2="LC" },
            new CountryCode { Name="Saint Vincent",          Code="1",   Flag="🇻🇨", Iso2="VC" },
            new CountryCode { Name="Samoa",                  Code="685", Flag="🇼🇸", Iso2="WS" },
            new CountryCode { Name="San Marino",             Code="378", Flag="🇸🇲", Iso2="SM" },
            new CountryCode { Name="Saudi Arabia",           Code="966", Flag="🇸🇦", Iso2="SA" },
            new CountryCode { Name="Senegal",                Code="221", Flag="🇸🇳", Iso2="SN" },
            new CountryCode { Name="Serbia",                 Code="381", Flag="🇷🇸", Iso2="RS" },
            new CountryCode { Name="Seychelles",             Code="248", Flag="🇸🇨", Iso2="SC" },
            new CountryCode { Name="Sierra Leone",           Code="232", Flag="🇸🇱", Iso2="SL" },
            new CountryCode { Name="Singapore",              Code="65",  Flag="🇸🇬", Iso2="SG" },
            new CountryCode { Name="Slovakia",               Code="421", Flag="🇸🇰", Iso2="SK" },
            new CountryCode { Name="Slovenia",               Code="386", Flag="🇸🇮", Iso2="SI" },
            new CountryCode { Name="Solomon Islands",        Code="677", Flag="🇸🇧", Iso2="SB" },
            new CountryCode { Name="Somalia",                Code="252", Flag="🇸🇴", Iso2="SO" },
            new CountryCode { Name="South Africa",           Code="27",  Flag="🇿🇦", Iso2="ZA" },
            new CountryCode { Name="South Korea",            Code="82",  Flag="🇰🇷", Iso2="KR" },
            new CountryCode { Name="South Sudan",            Code="211", Flag="🇸🇸", Iso2="SS" },
            new CountryCode { Name="Spain",                  Code="34",  Flag="🇪🇸", Iso2="ES" },
            new CountryCode { Name="Sri Lanka",              Code="94",  Flag="🇱🇰", Iso2="LK" },
            new CountryCode { Name="Sudan",                  Code="249", Flag="🇸🇩", Iso2="SD" },
            new CountryCode { Name="Suriname",               Code="597", Flag="🇸🇷", Iso2="SR" },
            new CountryCode { Name="Swaziland",              Code="268", Flag="🇸🇿", Iso2="SZ" },
            new CountryCode { Name="Sweden",                 Code="46",  Flag="🇸🇪", Iso2="SE" },
            new CountryCode { Name="Switzerland",            Code="41",  Flag="🇨🇭", Iso2="CH" },
            new CountryCode { Name="Syria",                  Code="963", Flag="🇸🇾", Iso2="SY" },
            new CountryCode { Name="Taiwan",                 Code="886", Flag="🇹🇼", Iso2="TW" },
            new CountryCode { Name="Tajikistan",             Code="992", Flag="🇹🇯", Iso2="TJ" },
            new CountryCode { Name="Tanzania",               Code="255", Flag="🇹🇿", Iso2="TZ" },
            new CountryCode { Name="Thailand",               Code="66",  Flag="🇹🇭", Iso2="TH" },
            new CountryCode { Name="Togo",                   Code="228", Flag="🇹🇬", Iso2="TG" },
            new CountryCode { Name="Tonga",                  Code="676", Flag="🇹🇴", Iso2="TO" },
            new CountryCode { Name="Trinidad and Tobago",    Code="1",   Flag="🇹🇹", Iso2="TT" },
            new CountryCode { Name="Tunisia",                Code="216", Flag="🇹🇳", Iso2="TN" },
            new CountryCode { Name="Turkey",                 Code="90",  Flag="🇹🇷", Iso2="TR" },
            new CountryCode { Name="Turkmenistan",           Code="993", Flag="🇹🇲", Iso2="TM" },
            new CountryCode { Name="Tuvalu",                 Code="688", Flag="🇹🇻", Iso2="TV" },
            new CountryCode { Name="Uganda",                 Code="256", Flag="🇺🇬", Iso2="UG" },
            new CountryCode { Name="Ukraine",                Code="380", Flag="🇺🇦", Iso2="UA" },
            new CountryCode { Name="United Arab Emirates",   Code="971", Flag="🇦🇪", Iso2="AE" },
            new CountryCode { Name="United Kingdom",         Code="44",  Flag="🇬🇧", Iso2="GB" },
            new CountryCode { Name="Uruguay",                Code="598", Flag="🇺🇾", Iso2="UY" },
            new CountryCode { Name="Uzbekistan",             Code="998", Flag="🇺🇿", Iso2="UZ" },
            new CountryCode { Name="Vanuatu",                Code="678", Flag="🇻🇺", Iso2="VU" },
            new CountryCode { Name="Vatican City",           Code="379", Flag="🇻🇦", Iso2="VA" },
            new CountryCode { Name="Venezuela",              Code="58",  Flag="🇻🇪", Iso2="VE" },
            new CountryCode { Name="Vietnam",                Code="84",  Flag="🇻🇳", Iso2="VN" },
            new CountryCode { Name="Yemen",                  Code="967", Flag="🇾🇪", Iso2="YE" },
            new CountryCode { Name="Zambia",                 Code="260", Flag="🇿🇲", Iso2="ZM" },
            new CountryCode { Name="Zimbabwe",               Code="263", Flag="🇿🇼", Iso2="ZW" },
        };
    }
}
