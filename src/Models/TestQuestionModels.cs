using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace QuadeLia.Models;

/// <summary>
/// Lessons are grouped by subject only through the comments; nothing in the enum ties a lesson to
/// its subject.
/// </summary>
public enum TestQuestionRelatedLesson
{
    // MathSkills
    Exponents,
    BasicOperations,
    OrderOfOperations,
    Fractions,
    Angles,
    Shapes,
    Averages,
    BasicTrig,
    Logarithms,
    ScientificNotation,
    EliminationSubstitution,
    Decimals,
    Trinomials,
    Conversions,
    TimeDistance,
    Interest,
    Probability,
    Patterns,
    TimeProblems,
    PropertyOfRadicals,
    QuadraticEquations,
    BinaryNumbers,
    Conjunction,
    /// <summary>
    /// Matrix and Matrices are separate values, so data tagged with one will not match the other.
    /// </summary>
    Matrix,
    Matrices,
    Percentages,
    CompoundInterest,
    DistanceRateTimeProblem,
    WorkRateProblem,

    // ReadingComprehension
    Technical,
    Poems,
    Biography,
    PersuasiveEssay,

    // MechanicalComprehension
    StructureOfMatter,
    HeatPhaseChanges,
    MixturesSolutionSolubility,
    Radioactivity,
    EnergySpectrum,
    Optics,
    Thermodynamics,
    Forces,
    BalancingForces,
    NewtonianLawsOfMotion,
    Displacement,
    WorkEnergyPower,
    ProjectileMotion,
    MomentumImpulse,
    OverviewOfMachines,
    InclinePlaneWedge,
    ThreadsScrews,
    Levers,
    Gears,
    PulleyWheelsCams,
    Fluids,
    Circuits,
    Magnetism,

    // AviationAndNauticalInformation
    TypesOfAirspace,
    Airspeeds,
    BasicNavigation,
    Vfr,
    Ifr,
    Atmospherics,
    FixedWingMajorComponents,
    FixedWingAerodynamicForces,
    FixedWingControlSurfacesAxis,
    AdvancedAerodynamicsPropeller,
    FundamentalsRotaryWingFlight,
    PrimaryFlightInstruments,
    CommonWeightsAviation,
    AirportMarkings,
    AircraftLighting,
    ImportantDatesAndHistoricalFigures,
    LostCommLightSignals,
    ControlTowerLostComms,
    TypesOfVessels,
    ShipTerminology,
    NavyRanksProtocol,
    EnlistedRates,
    FlightDeckJerseyColors,
    ModernNavalAircraft,
    RotaryWingFlight
}

/// <summary>
/// Position matters: FullASTB comes before PBM and FullOAR, so code that relies on numeric order
/// must not assume the full runs are last.
/// </summary>
public enum TestSubject
{
    /// <summary>
    /// This is the mathematics test section of the ASTB, hence the full title of Math Knowledge and Skills.
    /// </summary>
    MathKnowledgeSkills,
    /// <summary>
    /// This is the written passages portion of the ASTB, commonly referred to as Reading Comprehension.
    /// </summary>
    ReadingComprehension,
    /// <summary>
    /// This is a physics test, hence why its commonly referred to as Mechanical Comprehension.
    /// </summary>
    MechanicalComprehension,
    /// <summary>
    /// A highly specialized group of questions which collectively cover aviation and naval history & terminology.
    /// </summary>
    AviationNauticalInformation,
    /// <summary>
    /// Represents a combination of MST + RCT + MCT + ANIT test subjects, displayed in order.
    /// </summary>
    FullASTB,
    /// <summary>
    /// Pilot Bureau Math test, not found on the ASTB, but on certain other initial aptitude tests.
    /// </summary>
    PBM,
    /// <summary>
    /// Officer Aptitude Rating readiness screen route only (no OAR question banks).
    /// </summary>
    FullOAR
}

/// <summary>
/// Identifies the type of simulator training mode for the RC subtest.
/// </summary>
public enum RCTrainingMode
{
    /// <summary>
    /// Explicit values keep stored or passed integers stable even if members are reordered.
    /// </summary>
    Standard = 0,
    Throttle = 1,
    Joystick = 2,
    Combo = 3,
    ThreeSections = 4,
    RcFullExam = 5
}

public enum ServiceStatus
{
    /// <summary>
    /// Current service status of the user.
    /// </summary>
    Civilian,
    ActiveDuty,
    NationalGuard,
    Reserve
}

public enum MilitaryBranch
{
    /// <summary>
    /// None is the default value, meaning no branch was chosen.
    /// </summary>
    None,
    Navy,
    Marines,
    CoastGuard,
    AirForce,
    Army,
    SpaceForce
}

public enum MilitaryJob
{
    /// <summary>
    /// Other covers every role not listed here.
    /// </summary>
    NavalAviator,
    NavalFlightOfficer,
    SurfaceWarfare,
    SubmarineOfficer,
    MarinePilot,
    CoastGuardPilot,
    Other
}

public enum ProductTests
{
    /// <summary>
    /// ALL stands for every test instead of one particular test.
    /// </summary>
    AFOQT,
    ASTB,
    SIFT,
    ALL
}
