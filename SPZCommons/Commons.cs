/*
 * Shared enums and small types used across the program: license, input, pairing, restriction and
 * list states, version constants, and protobuf-net contracts that are serialized by number.
 */
using ProtoBuf;

namespace SPZCommons
{
    public enum WriteAction
    {
        eNoWrite,
        eWriteInput,
        eWriteOutput,
        eWriteInOut
    }

    public enum MessageType
    {
        INFO = 1,
        EXCEPTION = 2
    }

    /// <summary>
    /// The values are 1, 2 and 4, like bit flags, but the enum has no Flags attribute, so a
    /// combined value such as 3 has no name and prints as a number.
    /// </summary>
    public enum ESPZLicenseType
    {
        eNoLicense = 0,
        eBasic = 1,
        eLite = 2,
        ePro = 4
    }

    public enum ESPZInputType
    {
        eDisabled = 0,
        eInput = 1,
        eOutput = 2,
        eSignal = 3,
        eInOut = 4
    }

    public enum ESPZPairingState
    {
        eNoState = 0,
        eWaitFor1 = 1,
        eWaitFor2 = 2,
        eWaitForSignal1 = 3,
        eWaitForSignal2 = 4
    }

    public enum ESPZPairingModes
    {
        eNoIgnore = 0,
        eIgnoreOposite = 1,
        eIgnoreAll = 2,
        eIgnoreUntilOposite = 3,
        eIgnoreUntilSignal = 4,
        eIgnoreUntilSignalBoth = 5,
        eIgnoreAfterSignal = 6,
        eIgnoreAfterSignalBoth = 7
    }

    public enum ESPZOutputRestriction
    {
        eNoRestriction,
        eNobody,
        eSPZOnly,
        eNameListOnly,
        eInsideOnly,
        ePlateInside,
        ePlateOrInside,
        eNameListInside,
        eNameListOrInside
    }

    public enum ESPZInputRestriction
    {
        eNoRestriction,
        eSPZOnly,
        eNameListOnly,
        eNobodyIn
    }

    /// <summary>
    /// Only eError is explicit, at -1; the rest count up from eZALVINIALpr = 0, so inserting a
    /// member shifts every later value.
    /// </summary>
    public enum ESPZEngineVersion
    {
        eError = -1,
        eZALVINIALpr = 0,
        eParking,
        eFreeFlow,
        eITC
    }

    /// <summary>
    /// protobuf-net writes these members by their numeric value, which is implicitly 0, 1 and 2
    /// here, so reordering them changes the meaning of data already stored or sent.
    /// </summary>
    [ProtoContract]
    public enum UserRole
    {
        [ProtoEnum]
        eNoRole,
        [ProtoEnum]
        eBasicUser,
        [ProtoEnum]
        eAdminUser
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1717:OnlyFlagsEnumsShouldHavePluralNames", Justification = "We needed this!!!")]
    [ProtoContract]
    public enum ESPZInList
    {
        [ProtoEnum]
        eNotInList = 0,
        [ProtoEnum]
        eInWhitelist = 1,
        [ProtoEnum]
        eInBlacklist = 2
    }

    /// <summary>
    /// Unlike in ESPZInList, 0 here is eAllowed, so eNotInList, eInWhitelist and eInBlacklist each
    /// sit one higher than their ESPZInList namesakes.
    /// </summary>
    [ProtoContract]
    public enum ESPZNotAllowed
    {
        [ProtoEnum]
        eAllowed = 0,
        [ProtoEnum]
        eNotInList = 1,
        [ProtoEnum]
        eInWhitelist = 2,
        [ProtoEnum]
        eInBlacklist = 3,
        [ProtoEnum]
        eNotNote = 4,
        [ProtoEnum]
        eNotPayedNote = 5,
        [ProtoEnum]
        eWholeCapacity = 6,
        [ProtoEnum]
        eCompanyCapacity = 7,
        /// <summary>
        /// eNobodyNot through eNameListOrInsideNot follow ESPZOutputRestriction's eNobody through
        /// eNameListOrInside in name and order, each value being the restriction's value plus 7:
        /// eNobody = 1 gives 8, and eNameListOrInside = 8 gives 15.
        /// </summary>
        [ProtoEnum]
        eNobodyNot = 8,
        [ProtoEnum]
        eSPZOnlyNot = 9,
        [ProtoEnum]
        eNameListOnlyNot = 10,
        [ProtoEnum]
        eInsideOnlyNot = 11,
        [ProtoEnum]
        ePlateInsideNot = 12,
        [ProtoEnum]
        ePlateOrInsideNot = 13,
        [ProtoEnum]
        eNameListInsideNot = 14,
        [ProtoEnum]
        eNameListOrInsideNot = 15,
    }

    public enum ESPZServiceErrors
    {
        ERROR_INIT,
        ERROR_START
    }

    /// <summary>
    /// Because these are const, their strings are copied into each referencing assembly when it
    /// compiles, so changing them needs those assemblies rebuilt.
    /// </summary>
    public static class Version
    {
        public const string VERSION = "3.0";
        public const string BUILDVERSION = "1501";
    }

    public enum ESPZcamAemerg
    {
        eNoEmerg = 0,
        eEmerg = 1,
        eGeneralCam = 2,
        eSecCam = 3,
        eBothCam = 4
    }

    [ProtoContract]
    public struct RetStruct
    {
        /// <summary>
        /// ProtoMember numbers 1 and 2 are the wire tags, and changing them breaks reading data
        /// written with the old tags.
        /// </summary>
        [ProtoMember(1)]
        public string m_name;
        [ProtoMember(2)]
        public long m_from;
    }
}
