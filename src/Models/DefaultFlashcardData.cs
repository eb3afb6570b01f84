/*
 * Supplies a fixed deck of study flashcards, built in code rather than loaded from storage, for
 * four subjects. The one public method calls four private builders in a set order and joins their
 * lists. A card's position in the result therefore depends on both the builder order and its place
 * inside its builder. Nothing is cached or shared between calls: each call builds every list and
 * card anew, so the caller owns what it gets. A nested enum lists the four subjects with numbers
 * that follow the same order as the builders.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeLia.Models
{
    /// <summary>
    /// Static holder with no fields and no state. Every member either builds new objects or is a
    /// nested type, so concurrent calls cannot interfere through data in this class. Each card's
    /// subject is set as a string literal inside its builder, so the exact spelling of those
    /// literals is the only link between a card and its subject.
    /// </summary>
    public static class DefaultFlashcardData
    {
        /// <summary>
        /// Builds the whole default deck by appending the four subject lists in this order: math,
        /// reading, mechanical, aviation. With the current data that is 24 + 8 + 25 + 84 = 141
        /// cards, at index ranges 0–23, 24–31, 32–56 and 57–140. The builders do no filtering or
        /// de-duplication, so every card appears even when its text overlaps another. For example,
        /// two aviation cards share the same Back text, and a Front of "DC" (mechanical) and a
        /// Front of "What is a DC?" (aviation) both exist.
        /// </summary>
        public static List<Flashcard> GetDefaultFlashcards()
        {
            // Starts empty, and the AddRange calls below grow it as needed. This same object is
            // returned, so a caller that adds, removes or edits cards changes only its own list.
            // The next call still builds the full deck from the literals.
            var flashcards = new List<Flashcard>();

            // Add flashcards from each subject
            flashcards.AddRange(GetMathSkillsFlashcards());
            // Reading cards go after the 24 math cards, so with the current data they start at
            // index 24. Reordering these calls changes the index of every later card. That matters
            // to any code that picks cards by position rather than by their text or Subject.
            flashcards.AddRange(GetReadingComprehensionFlashcards());
            // Mechanical cards follow the reading cards, so with 24 math and 8 reading cards ahead
            // of them they take indices 32 through 56.
            flashcards.AddRange(GetMechanicalComprehensionFlashcards());
            // Aviation cards come last and form the largest group: 84 cards at indices 57 through
            // 140. Adding cards to any earlier builder shifts this whole block to higher indices
            // but keeps its internal order.
            flashcards.AddRange(GetAviationAndNauticalInformationFlashcards());

            // Hands back the freshly built list; no reference to it is kept inside this class.
            return flashcards;
        }

        /// <summary>
        /// Returns a new list of math cards on each call. It takes no parameters, so the result
        /// depends only on the literals below. Each card sets Front, Back and Subject through an
        /// object initializer, and any other Flashcard members keep whatever defaults the Flashcard
        /// type gives them. Every entry here uses the exact Subject text "Math Skills".
        /// </summary>
        private static List<Flashcard> GetMathSkillsFlashcards()
        {
            // The collection initializer calls List.Add once per card in source order. That order
            // is the cards' order in the combined deck, starting at index 0. Several Back strings
            // embed "\n" to put an example list or a formula on its own line. Some use characters
            // outside plain ASCII: degree signs, a dot operator, and a mathematical pi symbol.
            // That pi lies outside the Basic Multilingual Plane, so it is a surrogate pair and
            // counts as two chars in String.Length.
            return new List<Flashcard>
            {
                new Flashcard {
                    // First card of the combined deck, at index 0. Not every Front is a question;
                    // some, like this one, are short topic labels, with the full answer on the
                    // Back. Strings are stored verbatim. A few Front values in these lists end
                    // with a space, and that space is part of the text, so an exact string
                    // comparison sees it.
                    Front = "Decimal Places",
                    Back = ".0 Tenths .00 Hundredths .000 Thousandths",
                    Subject = "Math Skills",
                },
                new Flashcard {
                    Front = "What is a prime number?",
                    Back = "A whole number greater than 1, that is not divisible by any numbers besides 1 and itself.\n (2, 3, 5, 7, 11, 13, 17, 19, 23, 29, 37)",
                    Subject = "Math Skills",
                },
                new Flashcard {
                    Front = "What is an integer?",
                    Back = "An integer is a whole number. An integer cannot be a fraction or a decimal. It may be negative or positive.\n (-1, 0, 1, 2, 3)",
                    Subject = "Math Skills",
                },
                new Flashcard {
                    Front = "What is an absolute number? ",
                    Back = "These numbers represent a value from zero. When asked what the absolute value of a negative is, remove the negative sign to solve.",
                    Subject = "Math Skills",
                },
                new Flashcard {
                    Front = "What is an irrational number?",
                    Back = "An Irrational number does not conform to that standard and continues indefinitely. For example, 𝜋 is an irrational number.",
                    Subject = "Math Skills",
                },
                new Flashcard {
                    Front = "What does the product of two numbers equate too?",
                    Back = "Multiplying two numbers.",
                    Subject = "Math Skills",
                },
                new Flashcard {
                    Front = "Any non-zero number to the first power equals what?",
                    Back = "The base number",
                    Subject = "Math Skills"
                },
                new Flashcard {
                    Front = "Zero to any nonzero power results in…",
                    Back = "Zero",
                    Subject = "Math Skills"
                },
                new Flashcard {
                    Front = "Zero to the power of zero is…",
                    Back = "Undefined",
                    Subject = "Math Skills"
                },
                new Flashcard {
                    Front = "What acronym can you use to remember the mathematical order of operations?",
                    Back = "Parenthesis, Exponents, Multiplication, Division, Addition, and Subtraction (PEMDAS)",
                    Subject = "Math Skills"
                },
                new Flashcard {
                    Front = "How do you find the mean of a dataset?",
                    Back = "Sum the entire dataset, then divide the sum by the count of the numbers in the dataset.",
                    Subject = "Math Skills"
                },
                new Flashcard {
                    Front = "What are supplementary angles?",
                    Back = "When the sum of the two angles is 180º",
                    Subject = "Math Skills"
                },
                new Flashcard {
                    Front = "What is an Obtuse Angle?",
                    Back = "An angle that measures greater than 90° but less than 180°.",
                    Subject = "Math Skills"
                },
                new Flashcard {
                    Front = "What is a Right Angle?",
                    Back = "An angle that measures 90",
                    Subject = "Math Skills"
                },
                new Flashcard {
                    Front = "What is an acute angle?",
                    Back = "An angle that measures less than 90°.",
                    Subject = "Math Skills"
                },
                new Flashcard {
                    Front = "What is an Acute Triangle?",
                    Back = "An acute triangle contains three angles that are each less than 90°.",
                    Subject = "Math Skills"
                },
                new Flashcard {
                    Front = "What is a Right Triangle?",
                    Back = "A right triangle has one angle that measures 90° and two acute angles.",
                    Subject = "Math Skills"
                },
                new Flashcard {
                    Front = "What is an Obtuse Triangle?",
                    Back = "A obtuse triangle has one angle that measures greater than 90° and two acute angles.",
                    Subject = "Math Skills"
                },
                new Flashcard {
                    Front = "What is an Equilateral Triangle?",
                    Back = "A triangle with three equal sides.",
                    Subject = "Math Skills"
                },
                new Flashcard {
                    Front = "What is an Isosceles Triangle?",
                    Back = "A isosceles triangle has two equal sides.",
                    Subject = "Math Skills"
                },
                new Flashcard {
                    Front = "What is a Scalene Triangle?",
                    Back = "A triangle with no equal sides.",
                    Subject = "Math Skills"
                },
                new Flashcard {
                    Front = "What is the radius of a circle?",
                    Back = "The distance from the center of the circle.",
                    Subject = "Math Skills"
                },
                new Flashcard {
                    Front = "What is the diameter of a circle?",
                    Back = "The diameter is the length of the line through the center that touches two points on the edge.",
                    Subject = "Math Skills"
                },
                new Flashcard {
                    Front = "What is the circumference of a circle?",
                    Back = "The circumference is the distance of the perimeter. \nCircumference = 𝜋 ∙ Diameter",
                    Subject = "Math Skills"
                }
            };
        }

        /// <summary>
        /// Returns a new list of eight parts-of-speech cards on each call, all tagged with the
        /// Subject text "Reading Comprehension". Like the other builders, it takes no input and
        /// makes no checks. Nothing else in this class depends on how many cards it returns, so
        /// entries can be added or removed without touching the other methods.
        /// </summary>
        private static List<Flashcard> GetReadingComprehensionFlashcards()
        {
            // Cards are added in the written order. With the current 24 math cards ahead of them,
            // they sit at indices 24 to 31 in the combined deck. Adding or removing a math card
            // shifts all of them by the same amount.
            return new List<Flashcard>
            {
                new Flashcard {
                    // First reading card. No Back string in this builder contains a "\n" escape,
                    // unlike several math answers, so each answer is one unbroken string.
                    Front = "What is a verb?",
                    Back = "A word that describes what a person or thing does or what happens.",
                    Subject = "Reading Comprehension"
                },
                new Flashcard {
                    Front = "What is a noun?",
                    Back = "A person, place, or thing.",
                    Subject = "Reading Comprehension"
                },
                new Flashcard {
                    Front = "What is an adjective?",
                    Back = "A word that describes a noun.",
                    Subject = "Reading Comprehension"
                },
                new Flashcard {
                    Front = "What is an adverb?",
                    Back = "A word that provides more information about a verb, adjective, or another adverb.",
                    Subject = "Reading Comprehension"
                },
                new Flashcard {
                    Front = "What is a preposition?",
                    Back = "A word that describes the position of something, the time it happened, or the way it is done.",
                    Subject = "Reading Comprehension"
                },
                new Flashcard {
                    Front = "What is a conjunction?",
                    Back = "A word that connects phrases, clauses, or sentences.",
                    Subject = "Reading Comprehension"
                },
                new Flashcard {
                    Front = "What is a determiner?",
                    Back = "A word that introduces a noun.",
                    Subject = "Reading Comprehension"
                },
                new Flashcard {
                    Front = "What is a pronoun?",
                    Back = "Pronouns are words that are used in place of a noun that is a specific person or thing that has already been mentioned.",
                    Subject = "Reading Comprehension"
                }
            };
        }

        /// <summary>
        /// Returns a new list of physics, electricity, heat and simple-machine cards on each call,
        /// all tagged "Mechanical Comprehension". That literal differs from the matching enum
        /// member's name, Mechanical. Code that turns a card's Subject into a FlashcardSubject
        /// value, or the reverse, cannot rely on the two spellings matching and needs an explicit
        /// mapping.
        /// </summary>
        private static List<Flashcard> GetMechanicalComprehensionFlashcards()
        {
            // Entries are added in the written order. Two cards here cover weight, one giving its
            // formula and one its definition, and both are kept; nothing merges cards whose topics
            // overlap. Some Back values contain a Unicode division sign or end with a trailing
            // space, and they are stored exactly as written.
            return new List<Flashcard>
            {
                new Flashcard {
                    // First mechanical card, at index 32 in the combined deck. The formulas in
                    // this builder are written into the answer text; nothing is computed, so a
                    // formula changes only when its string is edited.
                    Front = "What is the formula to determine weight?",
                    Back = "Mass * Acceleration due to gravity.",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "AC",
                    Back = "Alternating Current - Current flips back and forth rapidly between directions",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "DC",
                    Back = "Direct Current - One Directional Flow",
                    Subject = "Mechanical Comprehension"
                },                
                new Flashcard {
                    Front = "Balanced Forces Concept",
                    Back = "An object is in equilibrium when the sum of all forces acting on the object is zero. When the forces on an object sum to zero, the object does not accelerate.",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "Bernoulli's Principle",
                    Back = "The most common application of Bernoulli's principle is that pressure and speed are inversely related, assuming constant altitude.",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "Elastic Collisions Description",
                    Back = "If the total energy in the system is conserved. Elastic collisions are collisions in which objects bounce perfectly. ",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "Inelastic Collisions Description",
                    Back = "If some of the kinetic energy is transformed into heat or another form of energy, the collision is inelastic. Inelastic collisions are collisions in which the objects do not bounce perfectly or even stick to each other.",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "What is electrical current?",
                    Back = "The rate at which the charge flows through a conductive material. Current can be thought of as the number of electrons passing a point in a length of time, measured in amps.",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "What is the formula to determine density?",
                    Back = "Density = mass÷volume",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "Electrical Charge Characteristics",
                    Back = "Opposites attract and like charges repel.",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "Friction Concept",
                    Back = "Friction is a resistance to motion between contacting surfaces.",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "Gravity Concept",
                    Back = "Gravity is pulling force between objects meaning that the forces on the objects point toward the opposite object. Pairs are equal in magnitude and in opposite direction.",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "What is Conduction?",
                    Back = "Conduction: Is the transfer of heat by physical contact.",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "What is Convection",
                    Back = "Convection: Is the transfer of heat by the movement of fluids.",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "What is Radiation in the context of heat transfer?",
                    Back = "Radiation: Is the transfer of heat by electromagnetic waves.",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "Kinetic Energy Concept",
                    Back = "The kinetic energy of an object is the amount of energy it possesses by reason of being in motion. Kinetic energy cannot be negative. Changes in kinetic energy will occur when a force does work on an object, such that the motion of the object is altered.",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "Linear Momentum Concept",
                    Back = "Concept: How much a body will resist stopping",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "What are the three major components of a Lever?",
                    Back = "Fulcrum, Effort, and Resistance",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "Mechanical Advantage Concept",
                    Back = "Mechanical advantage is the measure of the output force divided by the input force. Thus, mechanical advantage measures the change performed by a machine. Machines cannot create energy, only transform it.",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "What is Newton's First Law?",
                    Back = "Law of Inertia: A body at rest will tend to remain at rest, while a body in motion will tend to remain in motion, unless acted upon by an external force.",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "What is Newton's Second Law?",
                    Back = "The acceleration of an object is directly proportional to the force being exerted on it and inversely proportional to its mass.",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "What is Newton's Third Law?",
                    Back = "For every force, there is an equal and opposite force",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "Pascal's Principle",
                    Back = "This principle states that a change in the pressure applied to an enclosed fluid is transmitted undiminished to every portion of the fluid as well as to the walls of the containing vessel.",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "What is torque?",
                    Back = "Torque is a twisting force on an object, torque is directly proportional to the radius, or lever arm. A greater lever arm will result in a greater torque with the same amount of force.",
                    Subject = "Mechanical Comprehension"
                },
                new Flashcard {
                    Front = "What is Weight",
                    Back = "Weight is the force exerted by the Earth on an object with matter by gravity.",
                    Subject = "Mechanical Comprehension"
                }
            };
        }

        /// <summary>
        /// Returns a new list of naval history, ship terminology, hull codes, rating abbreviations,
        /// flight-deck jersey colours, navigation and flight cards on each call. All of them are
        /// tagged with the Subject text "Aviation and Nautical Information". It is the longest
        /// builder, with 84 entries, and it is appended last, so its cards fill the tail of the
        /// combined deck.
        /// </summary>
        private static List<Flashcard> GetAviationAndNauticalInformationFlashcards()
        {
            // Written order is kept, and cards on one topic sit next to each other: the hull
            // codes, then the ratings, then the jersey colours, then the altitude rules. A caller
            // that shows cards in list order sees each topic as one run unless it reorders them.
            // Two entries here have identical Back strings and stay separate cards.
            return new List<Flashcard>
            {
                new Flashcard {
                    // First aviation card, at index 57 in the combined deck. Several Back and
                    // Front strings in this builder use typographic apostrophes and quotation
                    // marks instead of ASCII ones. Code that searches or compares these strings
                    // has to use those same characters to match.
                    Front = "When was the U.S.N. founded?",
                    Back = "October 13, 1775",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "When was the U.S.M.C. founded?",
                    Back = "November 10, 1775",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is the oldest U.S. Navy ship still in commission?",
                    Back = "U.S.S. Constitution",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What ship during the War of 1812 earned the nickname “Old Ironsides”?",
                    Back = "U.S.S. Constitution",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "During the Civil War, what commander gave the order “Damn the torpedoes! Full speed ahead!”",
                    Back = "David Farragut",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "Who was the first naval aviator?",
                    Back = "L.T. T.G. Ellyson",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "The right-hand side of the ship is known as ____.",
                    Back = "The Starboard side",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "The left-hand side of the ship is known as ____.",
                    Back = "The Portside",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is the body of a vessel referred to as?",
                    Back = "The Hull",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What does SONAR stand for?",
                    Back = "Sound Navigation and Ranging",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What does RADAR stand for?",
                    Back = "Radio Detection and Ranging",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is the keel of a ship?",
                    Back = "The central, longitudinal beam of a vessel acting as the vessel’s backbone.",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is the Freeboard of a ship?",
                    Back = "Distance from the water line to the top of the main deck, usually measured from amidships.",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is the Waterline of a ship?",
                    Back = "Where the hull of the vessel meets the surface of the water.",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is the Main Deck of a ship?",
                    Back = "The principal deck of a vessel. Highest complete deck on a ship extending the full length and width of the ship.",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is the bow of a ship?",
                    Back = "The front of a ship",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is the stern of a ship?",
                    Back = "The back of a ship",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What color light is on the port side of a boat or ship?",
                    Back = "Red",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What color light is on the starboard side of a boat or ship?",
                    Back = "Green",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What does the ship identification code CVN stand for?",
                    Back = "Aircraft Carrier, Nuclear",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What does the ship identification code CG stand for?",
                    Back = "Guided Missile Cruiser",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What does the ship identification code DDG stand for?",
                    Back = "Guided Missile Destroyer",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What does the ship identification code FFG stand for?",
                    Back = "Guided Missile Frigate",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What does the ship identification code PC stand for?",
                    Back = "Coastal Patrol Craft",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What does the ship identification code LPD stand for?",
                    Back = "Amphibious Transport Dock",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What does the ship identification code LSD stand for?",
                    Back = "Dock-Landing Ship",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What does the ship identification code LCS stand for?",
                    Back = "Littoral Combat Ship",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What does the ship identification code MCM stand for?",
                    Back = "Mine-Countermeasures Ship",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is an AB?",
                    Back = "Aviation Boatswains Mate",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is an AT?",
                    Back = "Aviation Electronics Technician",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is an AD?",
                    Back = "Aviation Machinists Mate",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is an AE?",
                    Back = "Aviation Electronics Mate",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is an AO?",
                    Back = "Aviation Ordnanceman",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is an AS?",
                    Back = "Aviation Support Equipment Technician",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is a AW?",
                    Back = "Aviation Warfare Systems Operator",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is a CS?",
                    Back = "Culinary Specialist",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is a CT?",
                    Back = "Cryptologic Technician",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is a DC?",
                    Back = "Damage Controlman",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is a EM?",
                    Back = "Electronics Mate",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is a ET?",
                    Back = "Electronics Technician",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is a FC?",
                    Back = "Fire Controlman",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is a HM?",
                    Back = "Hospital Corpsman",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is a IS?",
                    Back = "Intelligence Specialist",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is a MA?",
                    Back = "Master-at-arms",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is a MM?",
                    Back = "Machinist’s Mate",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is a QM? ",
                    Back = "Quartermaster",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is a YN?",
                    Back = "Yeoman",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "Who wears blue jerseys on the flight deck?",
                    Back = "Plane handlers, aircraft elevator operators, and tractor drivers.",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "Who wears purple jerseys on the flight deck?",
                    Back = "Personnel that manage fuel systems.",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "Who wears green jerseys on the flight deck?",
                    Back = "Catapult and arresting gear operators and maintainers. Along with maintenance personnel that belong to the Air Wing aboard the ship.",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "Who wears yellow jerseys on the flight deck?",
                    Back = "Plane directors and catapult arresting gear officers.",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "Who wears red jerseys on the flight deck?",
                    Back = "Ordanancemen (AO)",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "Who wears brown jerseys on the flight deck?",
                    Back = "Plane Captains",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "Who wears white jerseys on the flight deck?",
                    Back = "Safety Observers",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "Latitude is measured from the _______.",
                    Back = "Equator",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "From where is longitude measured?",
                    Back = "Prime Meridian",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "Where is the Prime Meridian located?",
                    Back = "Greenwich, England",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What altitudes in thousands of feet do west bound aircraft fly VFR? ",
                    Back = "Even altitudes in thousand-foot increments plus 500 feet. Ex (4,500’ or 16,500’) VFR aircraft are not permitted to fly higher than 18,000 feet MSL (FL180).",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What altitudes in thousands of feet do east bound aircraft fly VFR? ",
                    Back = "Odd altitudes in thousand-foot increments plus 500 feet. Ex (5,500’ or 17,500’) VFR aircraft are not permitted to fly higher than 18,000 feet MSL (FL180).",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What altitudes in thousands of feet do west bound aircraft fly IFR? ",
                    Back = "Even altitudes in thousand-foot increments. Ex (4,000’ or 20,000’) ",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What altitudes in thousands of feet do east bound aircraft fly IFR? ",
                    Back = "Odd altitudes in thousand-foot increments. Ex (5,000’ or 21,000’)",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What type of air is less dense, cold, or warm?",
                    Back = "Warm",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "How are runways numbered?",
                    Back = "Runways are named by a number between 01 and 36, which is generally the magnetic azimuth of the runway’s heading in decadegrees.",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "The aerodynamic effect that occurs near the ground that increases lift and reduces drag is called what?",
                    Back = "Ground Effect",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What force counteracts lift?",
                    Back = "Gravity (Weight)",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What force counteracts gravity?",
                    Back = "Lift",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What force counteracts thrust?",
                    Back = "Drag",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What force counteracts drag?",
                    Back = "Thrust",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is pitch?",
                    Back = "Movement about the lateral axis. The nose of a fixed-wing aircraft is controlled by pushing or pulling the yoke or stick; this results in the aircraft pitching down and up, respectively. ",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is roll?",
                    Back = "Movement about the longitudinal axis. The roll of an aircraft is controlled by moving the stick or yoke to the left and right.",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What is yaw?",
                    Back = "Movement about the vertical axis. The rudder pedals control the yaw of an aircraft. Pushing the right rudder pedal in will result in the aircraft yawing to the right, and the opposite when the left rudder pedal is depressed.",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "Where does the longitudinal axis run through an aircraft?",
                    Back = "The longitudinal axis extends from the nose of the airplane to the tail.",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "Where does the lateral axis run through an aircraft?",
                    Back = "The lateral axis runs from wingtip to wingtip through the center of gravity (C.G.).",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "Where does the vertical axis run through an aircraft?",
                    Back = "The vertical axis runs from the top to the bottom of the aircraft through the aircraft’s center of gravity (C.G.).",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "The maneuver used by helicopter pilots to make emergency landings when engine power is lost.",
                    Back = "Autorotation",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "What are the primary flight controls for helicopters?",
                    Back = "Collective, Cyclic, and Anti-torque pedals.",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "An aircraft flying the 120 KIAS will have a faster ground speed flying higher altitudes or lower altitudes?",
                    Back = "Higher Altitudes",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "Indicated Airspeed (IAS)",
                    Back = "Indicated Airspeed (IAS) is the speed indicated to the pilot on the airspeed indicator, which is calibrated to knots of indicated airspeed (KIAS). The indication of IAS is affected by altitude, errors in the instruments due to installation.",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "True Airspeed (TAS)",
                    Back = "True Airspeed (TAS) is the actual velocity at which an airplane moves through an air mass. It is derived by correcting for the difference between the air density of the aircraft at altitude relative to the pressure at sea level. TAS will only equal IAS at sea level. Given that air density decreases with an increase in altitude, your TAS will increase the higher the aircraft is relative to the IAS. ",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "Ground Speed (GS)",
                    Back = "Ground Speed (GS) is an aircraft speed over the ground. GS can be calculated by adding the tailwind component to the aircraft’s TAS or subtract from it if a headwind component exists.",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "Aircraft Gross Weight",
                    Back = "Total aircraft weight at any moment during flight or ground operations. This decreases during flight due to fuel and oil consumption.",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "Maximum Takeoff Weight (MTOW) ",
                    Back = "This is the maximum weight at which the pilot of the aircraft is allowed to takeoff. ",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "Maximum Landing Weight (MLOW)",
                    Back = "Maximum weight at which an aircraft is permitted to land.",
                    Subject = "Aviation and Nautical Information"
                },
                new Flashcard {
                    Front = "How can the useful load be determined?",
                    Back = "To determine the useful load of an aircraft, subtract the empty weight from the maximum allowable gross weight.",
                    Subject = "Aviation and Nautical Information"
                }
            };
        }

        /// <summary>
        /// Nested inside DefaultFlashcardData, so outside code names it
        /// DefaultFlashcardData.FlashcardSubject. Its members are numbered in the same order the
        /// builders are appended. Cards carry their subject only as a string, though, so nothing in
        /// this class ties a card to one of these values. Because each number is written out,
        /// reordering the declarations does not change any member's value.
        /// </summary>
        public enum FlashcardSubject
        {
            /// <summary>
            /// Pairs with the first block, the cards tagged "Math Skills". Because the number is
            /// explicit, a cast such as (FlashcardSubject)0 gives MathSkills wherever the member is
            /// declared.
            /// </summary>
            MathSkills = 0,
            /// <summary>
            /// Pairs with the second block, tagged "Reading Comprehension". The member name has no
            /// space, so Enum.Parse on the card's Subject text would not match this member.
            /// </summary>
            ReadingComprehension = 1,
            /// <summary>
            /// Pairs with the third block, tagged "Mechanical Comprehension"; the member name keeps
            /// only the first word of that text.
            /// </summary>
            Mechanical = 2,
            /// <summary>
            /// Pairs with the last block, tagged "Aviation and Nautical Information", which has the
            /// most cards at 84. Casting an int outside 0–3 to this enum does not throw in C#; it
            /// yields an unnamed value for which Enum.IsDefined returns false.
            /// </summary>
            Aviation = 3
        }
    }
}
