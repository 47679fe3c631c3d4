/*
 * Tracks the identity of the active lens driver firmware (type letter, version, lens identifier,
 * part number, branch) and decides which commands, operation modes and features it supports by
 * matching that identity against a table of firmware definitions built in the constructor.
 * Command, mode and feature queries go through GetBestSuitedFirmwareDefinition, which filters the
 * definitions by the active type (and optionally the lens identifier) and by version, takes the
 * newest, and in the default strict mode drops it unless its version equals the running one.
 * Answers for focal power, position control and the diopters table also read a hardware error byte
 * and per-value availability flags that callers must set first. The nested CommandTypes registry
 * describes each serial command by its send and reply identifiers and maps received bytes back to
 * a command. The conversion methods scale between raw integers and currents, temperatures, drift
 * gains, frequencies and diopters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lens_Driver_Firmware_Flash_Utility.Dto;
using static Lens_Driver_Firmware_Flash_Utility.Logic.LensDriver;


namespace Lens_Driver_Firmware_Flash_Utility.Logic
{
    public class FirmwareManager
    {
        #region Public constants

        /// <summary>
        /// Values A to H equal the ASCII codes of their letters, so ParseFirmwareType can cast a
        /// received byte directly. X is 0 and is the fallback for an unknown or not yet read type.
        /// </summary>
        public enum FirmwareTypeDescriptors
        {
            X = 0x00, //'X'
            A = 0x41, //'A'
            B = 0x42, //'B'
            C = 0x43, //'C'
            D = 0x44, //'D'
            E = 0x45, //'E'
            F = 0x46,  //'F'
            G = 0x47,  //'G'
            H = 0x48 //'H'

        }

        /// <summary>
        /// Marks on a FirmwareDefinition. legacyVersionInformation makes GetFirmwareDescription
        /// print a fixed part-number suffix instead of the ActiveFirmwarePartNumber,
        /// ActiveFirmwareBranch and type properties.
        /// </summary>
        public enum FirmwareTags
        {
            legacyVersionInformation
        }

        /// <summary>
        /// Keys of _lensValueStates. The constructor seeds exactly one entry per member, which
        /// SetLensValueAvailableState and IsValueAvailable rely on.
        /// </summary>
        public enum LensValues
        {
            Position,
            Temperature,
            TemperatureB
        }
        #endregion Public constants

        #region Public functions  

        /// <summary>
        /// Set by callers. Nothing here caches a lookup result, so each support query re-reads
        /// these properties through GetBestSuitedFirmwareDefinition, and a change takes effect on
        /// the next query.
        /// </summary>
        public FirmwareTypeDescriptors ActiveFirmwareTypeDescriptor { get; set; }
        public FirmwareVersion ActiveFirmwareVersion { get; set; }
        public string ActiveLensIdentification { get; set; }
        /// <summary>
        /// Scale factor for both current conversions. It stays at the int default of 0 until a
        /// caller sets it, and while it is 0, ConvertBinaryToCurrent returns 0 for any input.
        /// </summary>
        public int FirmwareMaxCurrent { get; set; }
        public string ActiveFirmwareBranch { get; set; }
        public int ActiveFirmwarePartNumber { get; set; }

        /// <summary>
        /// False means strict matching: GetBestSuitedFirmwareDefinition only accepts a definition
        /// whose version equals the active one. True lets the newest older definition of the same
        /// type stand in.
        /// </summary>
        private bool _compatibilityMode = false;

        /// <summary>
        /// Hardware error flags, starting from an error byte of 0 and updated through SetErrorByte.
        /// The lens checks for focal power, position control and the diopters table read them.
        /// </summary>
        private HardwareErrors _hardwareErrors = new HardwareErrors(0);

        /// <summary>
        /// Availability of the position and temperature readings. All start false, so
        /// PositionControlled counts as unsupported by the lens until a caller marks Position
        /// available.
        /// </summary>
        private List<LensValueState> _lensValueStates = new List<LensValueState>();

        /// <summary>
        /// Searched and sorted by GetBestSuitedFirmwareDefinition on every query.
        /// SuggestFirmwareUpgrade also scans it for newer entries of the same type.
        /// </summary>
        private List<FirmwareDefinition> _compatibleFirmwareTypes = new List<FirmwareDefinition>();
        
        /// <summary>
        /// Only IsFirmwareUnsupported reads this list, by exact type and version match.
        /// GetBestSuitedFirmwareDefinition never looks at it.
        /// </summary>
        private List<FirmwareDefinition> _unsupportedFirmwareTypes = new List<FirmwareDefinition>();

        /// <summary>
        /// Builds the lens value defaults and the whole definition table. Each definition receives
        /// its mode list, its features, the full command registry minus the commands that firmware
        /// lacks, and any tags.
        /// </summary>
        public FirmwareManager()
        {
            // X matches no definition, so every support query answers false until a real type is
            // assigned.
            ActiveFirmwareTypeDescriptor = FirmwareTypeDescriptors.X;            
            ActiveFirmwareVersion = new FirmwareVersion(0, 0, 0, 0);
            ActiveLensIdentification = String.Empty;

            // default values in case of older firmware lens drivers
            _lensValueStates.Add(new LensValueState(LensValues.Position, false));
            _lensValueStates.Add(new LensValueState(LensValues.Temperature, false));
            _lensValueStates.Add(new LensValueState(LensValues.TemperatureB, false));

            // initialize firmware information
            // note: type definitions are sorted by order of definition (oldest first!), so when working with IF's
            // they need to be in the right order!

            // A-TYPE

            // A-TYPE < 1.7.0 - yet NOT SUPPORTED!

            _unsupportedFirmwareTypes.Add(new FirmwareDefinition(FirmwareTypeDescriptors.A, new FirmwareVersion(1, 3, 0, 0),
                new List<string>() {"" }));

            // A-TYPE 1.7.0 - AE
            var fw17A = new FirmwareDefinition(FirmwareTypeDescriptors.A, new FirmwareVersion(1, 7, 0, 0), new List<string>() { "AE" });
            // PositionControlled is absent, so IsOperationModeSupportedByFirmware reports it
            // unsupported for this A version.
            fw17A.AddOperationMode(new List<OperationModes>()
                {
                    OperationModes.Analog,
                    OperationModes.Current,
                    OperationModes.Rectangular,
                    OperationModes.Sinusoidal,
                    OperationModes.Triangular,
                    OperationModes.FocalPower
                });
            fw17A.AddFeature(new List<Features>()
                {
                    Features.LegacyDriftCompensation
                });
            // hidden but supported
            fw17A.AddCommandType(CommandTypes.CommandTypeList);
            // hidden and not supported
            fw17A.RemoveCommandType(CommandTypes.GetDesiredPosition);
            // These removals only take effect because AddCommandType(CommandTypes.CommandTypeList)
            // above copied every registered command into this definition through the list
            // overload. Moving the add after the removals would leave these commands in place.
            fw17A.RemoveCommandType(CommandTypes.GetActualPosition);
            fw17A.RemoveCommandType(CommandTypes.SetDesiredPosition);
            // Without GetFirmwareType, GetFirmwarePartNumber and GetFirmwareBranch,
            // IsCommandSupported answers false for them. The legacy tag added below lets
            // GetFirmwareDescription still print a part-number suffix.
            fw17A.RemoveCommandType(CommandTypes.GetFirmwareType);
            fw17A.RemoveCommandType(CommandTypes.GetFirmwarePartNumber);
            fw17A.RemoveCommandType(CommandTypes.GetFirmwareBranch);
            // legacy flag
            fw17A.FirmwareTags.Add(FirmwareTags.legacyVersionInformation);
            // Definitions are appended oldest first. The lookup sorts by version anyway, so a
            // definition's final state must be complete before it is added and queried.
            _compatibleFirmwareTypes.Add(fw17A);

            // A-TYPE 1.8.1450 - AE
            var fw181450A = new FirmwareDefinition(FirmwareTypeDescriptors.A, new FirmwareVersion(1, 8, 1450, 0), new List<string>() { "AE" });
            fw181450A.AddOperationMode(new List<OperationModes>()
                {
                    OperationModes.Analog,
                    OperationModes.Current,
                    OperationModes.Rectangular,
                    OperationModes.Sinusoidal,
                    OperationModes.Triangular,
                    OperationModes.FocalPower
                });
            fw181450A.AddFeature(new List<Features>()
                {
                    Features.LegacyDriftCompensation
                });
            // hidden but supported
            fw181450A.AddCommandType(CommandTypes.CommandTypeList);
            // hidden and not supported
            fw181450A.RemoveCommandType(CommandTypes.GetDesiredPosition);
            fw181450A.RemoveCommandType(CommandTypes.GetActualPosition);
            fw181450A.RemoveCommandType(CommandTypes.SetDesiredPosition);
            fw181450A.RemoveCommandType(CommandTypes.GetFirmwareType);
            fw181450A.RemoveCommandType(CommandTypes.GetFirmwarePartNumber);
            fw181450A.RemoveCommandType(CommandTypes.GetFirmwareBranch);
            // legacy flag
            fw181450A.FirmwareTags.Add(FirmwareTags.legacyVersionInformation);
            _compatibleFirmwareTypes.Add(fw181450A);


            // A-TYPE 1.9.1669 - AE
            var fw191669A = new FirmwareDefinition(FirmwareTypeDescriptors.A, new FirmwareVersion(1, 9, 1669, 0), new List<string>() { "AE" });
            fw191669A.AddOperationMode(new List<OperationModes>()
                {
                    OperationModes.Analog,
                    OperationModes.Current,
                    OperationModes.Rectangular,
                    OperationModes.Sinusoidal,
                    OperationModes.Triangular,
                    OperationModes.FocalPower
                });
            fw191669A.AddFeature(new List<Features>()
                {
                    Features.LegacyDriftCompensation
                });
            // hidden but supported
            fw191669A.AddCommandType(CommandTypes.CommandTypeList);
            // hidden and not supported
            fw191669A.RemoveCommandType(CommandTypes.GetDesiredPosition);
            fw191669A.RemoveCommandType(CommandTypes.GetActualPosition);
            fw191669A.RemoveCommandType(CommandTypes.SetDesiredPosition);
            // Unlike the two older A entries, this one keeps the type, part number and branch
            // commands and has no legacy tag. GetFirmwareDescription therefore builds its suffix
            // from the Active properties.
            _compatibleFirmwareTypes.Add(fw191669A);

            // B-TYPE

            // B-TYPE 1.0.0.0 AF
            var fw1000B = new FirmwareDefinition(FirmwareTypeDescriptors.B, new FirmwareVersion(1, 0, 0, 0),new List<string>() { "AF" });
            // B is the first type with PositionControlled.
            // IsOperationModeSupportedByFirmwareAndLens still requires no lens communication error
            // and an available Position value.
            fw1000B.AddOperationMode(new List<OperationModes>()
                {
                    OperationModes.Analog,
                    OperationModes.Current,
                    OperationModes.Rectangular,
                    OperationModes.Sinusoidal,
                    OperationModes.Triangular,
                    OperationModes.FocalPower,
                    OperationModes.PositionControlled
                });
            // Features are checked with the lens identifier filter, so
            // DoubleStageDriftCompensation is reported only when ActiveLensIdentification is "AF".
            fw1000B.AddFeature(new List<Features>()
                {
                    Features.DoubleStageDriftCompensation
                });
            // hidden but supported
            fw1000B.AddCommandType(CommandTypes.CommandTypeList);
            // B removes no commands, so every registered command counts as supported.
            _compatibleFirmwareTypes.Add(fw1000B);

            // C-TYPE

            // C-TYPE 1.0.0.0 AN
            var fw1000C = new FirmwareDefinition(FirmwareTypeDescriptors.C, new FirmwareVersion(1, 0, 0, 0), new List<string>() { "AN" });
            fw1000C.AddOperationMode(new List<OperationModes>()
                {
                    OperationModes.Analog,
                    OperationModes.Current,
                    OperationModes.Rectangular,
                    OperationModes.Sinusoidal,
                    OperationModes.Triangular,
                    OperationModes.FocalPower,
                    OperationModes.PositionControlled
                });
            // hidden but supported
            fw1000C.AddCommandType(CommandTypes.CommandTypeList);
            // C, D and E below share the same modes, lens identifier "AN" and full command set,
            // and differ only in their type descriptor. None of them lists any feature.
            _compatibleFirmwareTypes.Add(fw1000C);

            // D-TYPE

            // D-TYPE 1.0.0.0 AN
            var fw1000D = new FirmwareDefinition(FirmwareTypeDescriptors.D, new FirmwareVersion(1, 0, 0, 0), new List<string>() { "AN" });
            fw1000D.AddOperationMode(new List<OperationModes>()
                {
                    OperationModes.Analog,
                    OperationModes.Current,
                    OperationModes.Rectangular,
                    OperationModes.Sinusoidal,
                    OperationModes.Triangular,
                    OperationModes.FocalPower,
                    OperationModes.PositionControlled
                });
            // hidden but supported
            fw1000D.AddCommandType(CommandTypes.CommandTypeList);
            _compatibleFirmwareTypes.Add(fw1000D);

            // E-TYPE

            // E-TYPE 1.0.0.0 AN
            var fw1000E = new FirmwareDefinition(FirmwareTypeDescriptors.E, new FirmwareVersion(1, 0, 0, 0), new List<string>() { "AN" });
            fw1000E.AddOperationMode(new List<OperationModes>()
                {
                    OperationModes.Analog,
                    OperationModes.Current,
                    OperationModes.Rectangular,
                    OperationModes.Sinusoidal,
                    OperationModes.Triangular,
                    OperationModes.FocalPower,
                    OperationModes.PositionControlled
                });
            // hidden but supported
            fw1000E.AddCommandType(CommandTypes.CommandTypeList);
            _compatibleFirmwareTypes.Add(fw1000E);

            // F-TYPE

            // F-TYPE 1.0.0.0 AN
            var fw1000F = new FirmwareDefinition(FirmwareTypeDescriptors.F, new FirmwareVersion(1, 0, 0, 0), new List<string>() { "AN" });
            fw1000F.AddOperationMode(new List<OperationModes>()
                {
                    OperationModes.Analog,
                    OperationModes.Current,
                    OperationModes.Rectangular,
                    OperationModes.Sinusoidal,
                    OperationModes.Triangular,
                    OperationModes.FocalPower
                });
            // hidden but supported
            fw1000F.AddCommandType(CommandTypes.CommandTypeList);
            // hidden and not supported
            fw1000F.RemoveCommandType(CommandTypes.GetDesiredPosition);
            fw1000F.RemoveCommandType(CommandTypes.GetActualPosition);
            fw1000F.RemoveCommandType(CommandTypes.SetDesiredPosition);
            // F also drops both drift gain commands, in addition to the position commands the A
            // types lack.
            fw1000F.RemoveCommandType(CommandTypes.GetDriftGain);
            fw1000F.RemoveCommandType(CommandTypes.SetDriftGain);
            fw1000F.AddFeature(new List<Features>());
            _compatibleFirmwareTypes.Add(fw1000F);

            // F-TYPE 1.9.0.0 AN AE AQ
            var fw1900F = new FirmwareDefinition(FirmwareTypeDescriptors.F, new FirmwareVersion(1, 9, 0, 0), new List<string>() { "AN", "AE", "AQ" });
            fw1900F.AddOperationMode(new List<OperationModes>()
                {
                    OperationModes.Analog,
                    OperationModes.Current,
                    OperationModes.Rectangular,
                    OperationModes.Sinusoidal,
                    OperationModes.FocalPower
                });
            // hidden but supported
            fw1900F.AddCommandType(CommandTypes.CommandTypeList);
            // hidden and not supported
            fw1900F.RemoveCommandType(CommandTypes.GetDesiredPosition);
            fw1900F.RemoveCommandType(CommandTypes.GetActualPosition);
            fw1900F.RemoveCommandType(CommandTypes.SetDesiredPosition);
            fw1900F.RemoveCommandType(CommandTypes.GetDriftGain);
            fw1900F.RemoveCommandType(CommandTypes.SetDriftGain);
            fw1900F.AddFeature(new List<Features>());
            _compatibleFirmwareTypes.Add(fw1900F);

            // H-TYPE

            // H-TYPE 0.1.0.0 XX
            var fw0100H = new FirmwareDefinition(FirmwareTypeDescriptors.H, new FirmwareVersion(0, 1, 0, 0), new List<string>() { "XX" });
            fw0100H.AddOperationMode(new List<OperationModes>()
                {
                    OperationModes.Analog,
                    OperationModes.Current,
                    OperationModes.Rectangular,
                    OperationModes.Sinusoidal,
                    OperationModes.Triangular,
                    OperationModes.FocalPower
                });
            // hidden but supported
            fw0100H.AddCommandType(CommandTypes.CommandTypeList);
            // hidden and not supported
            fw0100H.RemoveCommandType(CommandTypes.GetDesiredPosition);
            fw0100H.RemoveCommandType(CommandTypes.GetActualPosition);
            fw0100H.RemoveCommandType(CommandTypes.SetDesiredPosition);
            fw0100H.RemoveCommandType(CommandTypes.GetDriftGain);
            fw0100H.RemoveCommandType(CommandTypes.SetDriftGain);
            fw0100H.AddFeature(new List<Features>());
            // No definition uses type G. ParseFirmwareType can still return G, and every lookup
            // for it then yields null, so all support queries answer false.
            _compatibleFirmwareTypes.Add(fw0100H);
        }

        /// <summary>
        /// Maps a raw type byte to a descriptor, falling back to X. For example, 0x43 gives C and
        /// 0x5A gives X.
        /// </summary>
        public FirmwareTypeDescriptors ParseFirmwareType(byte firmwareTypeByte)
        {
            FirmwareTypeDescriptors firmwareTypeDescription;
            try
            {
                firmwareTypeDescription = (FirmwareTypeDescriptors)firmwareTypeByte;
                // A cast to an enum accepts any byte, so IsDefined is the step that rejects bytes
                // outside A to H and X.
                if (!Enum.IsDefined(typeof(FirmwareTypeDescriptors), firmwareTypeDescription))
                    return FirmwareTypeDescriptors.X;
            }
            catch (Exception)
            {
                return FirmwareTypeDescriptors.X;
            }
            return firmwareTypeDescription;
        }

        public string GetFirmwareDescription()
        {
            // The ?. yields null when no definition matches, and `== true` sends that case to the
            // general format below.
            if(GetBestSuitedFirmwareDefinition()?.FirmwareTags.Contains(FirmwareTags.legacyVersionInformation) == true)
            {
                // return the legacy version info
                return ActiveFirmwareVersion.GetPartialString() + " (133899-00-A)";
            }
            // For example, part number 133899, branch "00" and type A give "<version>
            // (133899-00-A)". The enum prints by name, so an unknown type shows as X.
            return ActiveFirmwareVersion.GetPartialString() + " (" + ActiveFirmwarePartNumber + "-" + ActiveFirmwareBranch + "-" + ActiveFirmwareTypeDescriptor + ")";
        }

        /// <summary>
        /// Switches GetBestSuitedFirmwareDefinition between strict equal-version matching (false)
        /// and accepting the newest older definition (true).
        /// </summary>
        public void SetCompatibilityMode(bool compatibilityMode)
        {
            _compatibilityMode = compatibilityMode;
        }

        public bool IsFirmwareUnsupported()
        {
            // Checks the separate unsupported list for an exact type and version match. A firmware
            // can be neither unsupported nor supported when it matches nothing in either list.
            return _unsupportedFirmwareTypes.Where(iterator => iterator.TypeDescriptor == ActiveFirmwareTypeDescriptor && iterator.FirmwareVersion.IsEqual(ActiveFirmwareVersion, true, true)).Any();
        }

        public bool IsFirmwareVersionAndTypeSupported()
        {
            // Ignores the lens identifier, so this can be true while IsLensTypeCompatible is
            // false.
            return GetBestSuitedFirmwareDefinition() != null;
        }

        public void SetDefaultFirmwareConfiguration()
        {
            // Sets the identity the legacy A firmwares report, since those lack the commands to
            // read it. The version is left unchanged, so matching still depends on what the caller
            // set.
            ActiveFirmwarePartNumber = 133899;
            ActiveFirmwareBranch = "00";
            ActiveFirmwareTypeDescriptor = FirmwareTypeDescriptors.A;
            ActiveLensIdentification = "AE";
        }

        public bool IsCommandSupported(CommandTypes command)
        {
            // The answer comes from the matched definition's command set: the full registry minus
            // that firmware's removals. With no match, every command counts as unsupported.
            var definition = GetBestSuitedFirmwareDefinition();
            if (definition == null)
                return false;
            return definition.SupportedCommandTypes.Contains(command);
        }

        public void SetErrorByte(byte errorByte)
        {
            _hardwareErrors.SetErrorByte(errorByte);
        }

        public void SetLensValueAvailableState(LensValues lensValue, bool available)
        {
            // First would throw for a value without an entry. The constructor seeds all three
            // LensValues, so only a value cast from outside the enum can reach that path.
            _lensValueStates.Where(iterator => iterator.LensValue == lensValue).First().Available = available;
        }

        public bool IsValueAvailable(LensValues lensValue)
        {
            return _lensValueStates.Where(iterator => iterator.LensValue == lensValue).First().Available;
        }

        public bool IsLensTypeCompatible()
        {
            // Same lookup as IsFirmwareVersionAndTypeSupported, but ActiveLensIdentification must
            // also be in the definition's CompatibleLensIdentifiers.
            return GetBestSuitedFirmwareDefinition(true) != null;
        }

        public bool IsOperationModeSupportedByFirmware(OperationModes operationMode)
        {
            var definition = GetBestSuitedFirmwareDefinition();
            if (definition == null)
                return false;
            // Rejects a matched definition whose version IsNewer reports as newer than the running
            // firmware, before the mode list is consulted.
            if (definition.FirmwareVersion.IsNewer(ActiveFirmwareVersion, false, false))
            {
                return false;
            }
            return definition.SupportedOperationModes.Contains(operationMode);
        }

        public bool IsOperationModeSupportedByFirmwareAndLens(OperationModes operationMode)
        {
            var definition = GetBestSuitedFirmwareDefinition();
            if (definition == null)
                return false;
            if (definition.FirmwareVersion.IsNewer(ActiveFirmwareVersion, false, false))
            {
                return false;
            }
            // The firmware must list the mode, and the lens must not block it through error flags
            // or a missing position reading.
            return definition.SupportedOperationModes.Contains(operationMode) && IsOperationModeSupportedByLens(operationMode);
        }

        private bool IsOperationModeSupportedByLens(OperationModes operationMode)
        {
            // Modes without a case below depend on the firmware alone, so they stay true.
            bool supported = true;
            switch (operationMode)
            {
                case (OperationModes.FocalPower):
                    // Focal power needs a working lens EEPROM link. Any one of these three error
                    // flags blocks it.
                    supported &= !(_hardwareErrors.GetErrorStatus(HardwareErrors.ErrorDescriptor.FocalLengthInversion)
                                || _hardwareErrors.GetErrorStatus(HardwareErrors.ErrorDescriptor.LensCommunicationError)
                                || _hardwareErrors.GetErrorStatus(HardwareErrors.ErrorDescriptor.NoOrFaultyEEPROM));
                    break;
                case (OperationModes.PositionControlled):
                    // Position control needs lens communication, and a Position reading that a
                    // caller has marked available.
                    supported &= !(_hardwareErrors.GetErrorStatus(HardwareErrors.ErrorDescriptor.LensCommunicationError)
                                || IsValueAvailable(LensValues.Position) == false);
                    break;
            }

            return supported;
        }

        public bool IsFeatureSupported(Features feature)
        {
            // Unlike the mode checks, features use the lens-filtered lookup, so the lens
            // identifier has to match as well.
            var definition = GetBestSuitedFirmwareDefinition(true);
            if (definition == null)
                return false;
            if (definition.FirmwareVersion.IsNewer(ActiveFirmwareVersion, false, false))
            {
                return false;
            }
            return definition.SupportedFeatures.Contains(feature) && IsFeatureSupportedByLens(feature);
        }

        private bool IsFeatureSupportedByLens(Features feature)
            {
            bool supported = true;
            switch (feature)
            {
                // The diopters table is blocked by the same three errors as focal power mode.
                case (Features.DioptersTable):
                    supported &= !(_hardwareErrors.GetErrorStatus(HardwareErrors.ErrorDescriptor.FocalLengthInversion)
                                || _hardwareErrors.GetErrorStatus(HardwareErrors.ErrorDescriptor.LensCommunicationError)
                                || _hardwareErrors.GetErrorStatus(HardwareErrors.ErrorDescriptor.NoOrFaultyEEPROM));
                    break;
            }
            return supported;
        }

        public bool GetErrorStatus(HardwareErrors.ErrorDescriptor errorStatus)
        {
            return _hardwareErrors.GetErrorStatus(errorStatus);
        }

        public string GetHardwareErrorString()
        {
            return _hardwareErrors.GetErrorString();
        }
        #endregion Public functions

        #region Private functions

        /// <summary>
        /// Collects the definitions of the active type whose version passes IsOlderOrEqual against
        /// the running version, sorts them ascending, and returns the last, which is the newest.
        /// For example, if A 1.7.0 and A 1.8.1450 both pass, the 1.8.1450 entry is returned. In
        /// strict mode it is then dropped unless its version equals the active one.
        /// </summary>
        private FirmwareDefinition GetBestSuitedFirmwareDefinition(bool checkLensType = false)
        {
            var compatibleFirmwares = new List<FirmwareDefinition>();

            if (checkLensType)
            {
                // The lens-checked variant also requires ActiveLensIdentification in the
                // definition's list. An empty identifier matches only a definition that lists ""
                // explicitly.
                compatibleFirmwares = _compatibleFirmwareTypes.Where(
                    iterator =>
                        iterator.TypeDescriptor == ActiveFirmwareTypeDescriptor &&
                        iterator.CompatibleLensIdentifiers.Contains(ActiveLensIdentification) &&
                        iterator.FirmwareVersion.IsOlderOrEqual(ActiveFirmwareVersion, false, true)).ToList();
            }
            else if (!checkLensType)
            {
                // Without the lens check, only the type and version decide the match.
                compatibleFirmwares = _compatibleFirmwareTypes.Where(
                    iterator =>
                        iterator.TypeDescriptor == ActiveFirmwareTypeDescriptor &&
                        iterator.FirmwareVersion.IsOlderOrEqual(ActiveFirmwareVersion, false, true)).ToList();

            }
            
            // Uses FirmwareDefinition.CompareTo, so the order is by FirmwareVersion regardless of
            // insertion order.
            compatibleFirmwares.Sort();
            if (compatibleFirmwares.Count == 0)
                return null;
            // Taking the last element picks the highest version that is not newer than the running
            // firmware.
            var returnValue = compatibleFirmwares.ElementAt(compatibleFirmwares.Count - 1);
            if (!_compatibilityMode)
            {
                //strict mode -> version has to be equal.
                if (!ActiveFirmwareVersion.IsEqual(returnValue.FirmwareVersion, true, true))
                {
                    // In strict mode, a running version with no exact entry makes every dependent
                    // query answer false, even when an older definition of the type exists.
                    returnValue = null;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// True when any compatible definition of the same type has a version newer than the one
        /// currently matched; false when the running firmware matches no definition.
        /// </summary>
        public bool SuggestFirmwareUpgrade()
        {
            var suitedFirmwareType = GetBestSuitedFirmwareDefinition();
            if (suitedFirmwareType != null)
            {
                //get list of all compatible firmwares of the same type that are newer
                var compatibleFirmwareTypes = _compatibleFirmwareTypes.Where(iterator => iterator.TypeDescriptor == suitedFirmwareType.TypeDescriptor && iterator.FirmwareVersion.IsNewer(suitedFirmwareType.FirmwareVersion, false, false)).ToList();
                //if there are any: suggest upgrade
                if (compatibleFirmwareTypes.Count() > 0)
                {
                    // For example, if A 1.8.1450 is matched, A 1.9.1669 is newer and the answer is
                    // true. Types B to E have a single definition, so they never suggest an
                    // upgrade.
                    return true;
                }
                else
                    return false;
            }
            return false;
        }

        #region Conversions
        /// <summary>
        /// Clamps to ±4095, then scales linearly. With FirmwareMaxCurrent 250, 4095 gives 2.5 and
        /// 2047 gives about 1.2497.
        /// </summary>
        public double ConvertBinaryToCurrent(int current)
        {
            if (current > 4095)
                current = 4095;
            if (current < -4095)
                current = -4095;
            return (current / 4095.0) * (FirmwareMaxCurrent / 100.0);
        }

        public int ConvertCurrentToBinary(double current)
        {
            // Inverse of ConvertBinaryToCurrent, truncated toward zero. With FirmwareMaxCurrent
            // 250, 1.25 gives 409500 × 1.25 / 250 = 2047.5, which becomes 2047, then it is clamped
            // to ±4095.
            int returnValue = (int)((409500.0 * current) / FirmwareMaxCurrent);
            if (returnValue > 4095)
                returnValue = 4095;
            if (returnValue < -4095)
                returnValue = -4095;
            return returnValue;
        }

        /// <summary>
        /// Sixteenths of a degree, kept to 13 bits. 25.0 gives 400; -1.0 gives -16, whose low 13
        /// bits are 8176.
        /// </summary>
        public short ConvertTemperatureToBinary(double temperature)
        {
            // The int cast truncates toward zero, so 25.03 becomes 400.48 and then 400. The mask
            // keeps 13 bits of the two's-complement value.
            return (short)((int)(temperature * 16) & 8191);
        }

        public double ConvertBinaryToTemperature(int temperature)
        {
            // Reads the value as a 12-bit signed count of sixteenths. For example, 400 gives 25.0
            // and 8176 gives -1.0.
            return SignExtension(temperature) * 0.0625;
        }

        /// <summary>
        /// Keeps the low 12 bits and, if bit 11 is set, fills bits 12 to 31 with ones. For example,
        /// 8176 keeps 0xFF0 = 4080, has bit 11 set, and becomes -16.
        /// </summary>
        private int SignExtension(int input)
        {
            int returnValue = 0b0000111111111111;
            returnValue &= input;
            // 0b10000000 shifted left by 4 is 0x800, the bit 11 sign bit of a 12-bit value.
            int signBit = 0b10000000;
            signBit <<= 4;
            if ((signBit & input) > 0)
            {
                // unchecked lets the 0xFFFFF000 literal, which exceeds int.MaxValue as written, be
                // reinterpreted as a negative int mask.
                returnValue |= unchecked((int)0b11111111111111111111000000000000);
            }
            return returnValue;
        }

        public double DecodeDriftGain(double driftGain)
        {
            // Raw drift gain is hundredths, so 150 decodes to 1.5.
            return driftGain / 100.0;
        }

        public short EncodeDriftGain(double driftGain)
        {
            // Truncates toward zero. For example, 1.234 gives 123.4, which becomes 123.
            return ((short)(driftGain * 100));
        }

        public int ConvertFrequencyToBinary(double frequency)
        {
            // Frequency is sent in thousandths, so 12.5 gives 12500.
            int returnValue = (int)(frequency * 1000.0);
            // Zero, negative or sub-0.001 inputs become 1, so the raw value is never zero or
            // negative.
            if (returnValue <= 0)
                returnValue = 1;
            if (returnValue > int.MaxValue)
                returnValue = int.MaxValue;
            return returnValue;
        }

        public double ConvertBinaryToFrequency(int frequencyAsBinary)
        {
            return frequencyAsBinary / 1000.0;
        }

        public double ConvertBinaryToDiopters(int diopters)
        {
            // A-type firmware stores diopters offset by +5 before scaling by 200. For example, raw
            // 1000 is 0.0 on A and 5.0 on any other type.
            if (ActiveFirmwareTypeDescriptor == FirmwareTypeDescriptors.A)
                return (diopters / 200.0) - 5;
            return diopters / 200.0;
        }

        public int ConvertDioptersToBinary(double diopters)
        {
            // Inverse of ConvertBinaryToDiopters, truncated toward zero. For example, 2.5 gives
            // (2.5 + 5) × 200 = 1500 on A and 500 otherwise.
            if (ActiveFirmwareTypeDescriptor == FirmwareTypeDescriptors.A)
                return (int)((diopters + 5) * 200);
            return (int)((diopters) * 200);
            
        }

        #endregion Conversions

        #endregion Private functions

        #region Inner classes

        /// <summary>
        /// A closed set of command descriptors. The constructor is private, so only the static
        /// fields below exist, and each registers itself in CommandTypeList as it is created.
        /// </summary>
        public sealed class CommandTypes
        {
            public string CommandDescription { get; private set; }

            public string SendCommandIdentifier { get; private set; }

            public int ResponseLength { get; private set; }

            public string ResponseCommandIdentifier { get; private set; }

            /// <summary>
            /// This field must stay above the command fields. Static initializers run in textual
            /// order, and each constructor adds to this list, so it has to exist first. Touching it
            /// triggers the type initializer, so it already holds every command when the
            /// definitions copy it.
            /// </summary>
            public static readonly List<CommandTypes> CommandTypeList = new List<CommandTypes>();

            //-------------------------------------------------------------------------//
            private CommandTypes(string commandDescription, string sendCommandIdentifier, int responseLength, string responseCommandIdentifier)
            {
                SendCommandIdentifier = sendCommandIdentifier;
                CommandDescription = commandDescription;
                ResponseLength = responseLength;
                ResponseCommandIdentifier = responseCommandIdentifier;
                // Registration order is the order FindCommandType searches, so the first
                // registered match wins.
                CommandTypeList.Add(this);
            }

            //-------------------------------------------------------------------------//
            public static CommandTypes FindCommandType(List<byte> receivedBytes)
            {
               
                try
                { //first try to find a norm protocol commad
                    // Decodes the reply as ASCII and returns the first registered command whose
                    // non-empty response identifier equals the start of the reply. For example,
                    // "PFA…" returns GetFrequency. A new identifier that is a prefix of a later
                    // one would shadow it.
                    var stringBuffer = Encoding.ASCII.GetString(receivedBytes.ToArray());
                    // The Substring length is capped at the buffer length, so a reply shorter than
                    // an identifier is compared in full rather than throwing. A command with no
                    // response identifier gets no reply, so it matches none.
                    var criterion = CommandTypeList.First(c => c.ResponseCommandIdentifier != "" && c.ResponseCommandIdentifier == (stringBuffer.Substring(0, Math.Min(stringBuffer.Length, c.ResponseCommandIdentifier.Length))));

                    return criterion;
                }
                catch (InvalidOperationException)
                {
                    // First throws when nothing matches, including for an empty reply, and that
                    // case is turned into null.
                    return null;
                }
            }

            //-------------------------------------------------------------------------//
            public static readonly CommandTypes Handshake = new CommandTypes(
                "Handshake",
                "Start",
                7,
                "Ready");

            public static readonly CommandTypes GetLensSerialNumber = new CommandTypes(
                "Get Lens Serial Number",
                "X",
                13,
                "X");

            public static readonly CommandTypes GetDriverSerialNumber = new CommandTypes(
                "Get Driver Serial Number",
                "IRxxxxxxxx",
                14,
                "IR");

            public static readonly CommandTypes GetFirmwareVersion = new CommandTypes(
                "Get Driver Version",
                "Vd",
                11,
                "V");

            public static readonly CommandTypes GetFirmwareType = new CommandTypes(
                "Get Firmware Type",
                "H",
                6,
                "H");

            public static readonly CommandTypes GetFirmwareBranch = new CommandTypes(
                "Get Firmware Branch",
                "F",
                6,
                "F");

            public static readonly CommandTypes GetFirmwarePartNumber = new CommandTypes(
                "Get Firmware Part Number",
                "J",
                8,
                "J");

            public static readonly CommandTypes GetTemperature = new CommandTypes(
                "Get Temperature",
                "TA",
                9,
                "TA");

            public static readonly CommandTypes GetTemperature2 = new CommandTypes(
                "Get Temperature 2",
                "BA",
                9,
                "BA");

            public static readonly CommandTypes GetActualPosition = new CommandTypes(
                "Get Actual Position",
                "GHA",
                9,
                "GHA");

            public static readonly CommandTypes GetAnalogInput = new CommandTypes(
                "Get Analog Input",
                "GAA",
                9,
                "GAA");

            public static readonly CommandTypes SetAnalogMode = new CommandTypes(
                "Set Analog Mode",
                "MwAA",
                7,
                "MAA");

            public static readonly CommandTypes SetCurrentMode = new CommandTypes(
                "Set Current Mode",
                "MwDA",
                7,
                "MDA");

            public static readonly CommandTypes SetFocalPowerMode = new CommandTypes(
                "Set Focal Power Controlled Mode",
                "MwCA",
                12,
                "MCA");

            public static readonly CommandTypes SetRectangularMode = new CommandTypes(
                "Set Rectangluar Signal Mode",
                "MwQA",
                7,
                "MQA");

            public static readonly CommandTypes SetSinusoidalMode = new CommandTypes(
                "Set Sinusoidal Signal Mode",
                "MwSA",
                7,
                "MSA");

            public static readonly CommandTypes SetTriangularMode = new CommandTypes(
                "Set Triangular Signal Mode",
                "MwTA",
                7,
                "MTA");

            public static readonly CommandTypes SetPositionControlledMode = new CommandTypes(
                "Set Position Controlled Mode",
                "MwHA",
                11,
                "MHA");

            public static readonly CommandTypes SetTemperatureLimits = new CommandTypes(
                "Set Temperature Limits",
                "PwTA",
                11,
                "PT");

            /// <summary>
            /// Commands with an empty response identifier, such as this one, are skipped by
            /// FindCommandType and can never be returned from a reply.
            /// </summary>
            public static readonly CommandTypes SetCurrent = new CommandTypes(
                "Set Current",
                "Aw",
                0,
                "");

            public static readonly CommandTypes GetCurrent = new CommandTypes(
                "Get Current",
                "Ar",
                7,
                "A");

            public static readonly CommandTypes SetDesiredPosition = new CommandTypes(
                "Set Desired Position",
                "PwHA",
                0,
                "");

            public static readonly CommandTypes SetFocalPower = new CommandTypes(
                "Set Focal Power",
                "PwDA",
                0,
                "");

            public static readonly CommandTypes SetUpperCurrentSwingLimit = new CommandTypes(
                "Set Upper Current Swing Limit",
                "PwUA",
                0,
                "");

            public static readonly CommandTypes SetLowerCurrentSwingLimit = new CommandTypes(
                "Set Lower Current Swing Limit",
                "PwLA",
                0,
                "");

            public static readonly CommandTypes SetFrequency = new CommandTypes(
                "Set Frequency",
                "PwFA",
                0,
                "");

            public static readonly CommandTypes GetFrequency = new CommandTypes(
                "Get Frequency",
                "PrFA",
                11,
                "PFA");

            public static readonly CommandTypes GetFocalPower = new CommandTypes(
                "Get Focal Power",
                "PrDA",
                8,
                "PD");

            public static readonly CommandTypes GetDesiredPosition = new CommandTypes(
                "Get Desired Position",
                "PrHA",
                8,
                "PH");

            public static readonly CommandTypes GetUpperCurrentSwingLimit = new CommandTypes(
                "Get Upper Current Swing Limit",
                "PrUA",
                9,
                "PUA");

            public static readonly CommandTypes GetLowerCurrentSwingLimit = new CommandTypes(
                "Get Lower Current Swing Limit",
                "PrLA",
                9,
                "PLA");

            public static readonly CommandTypes SetMaxOutputCurrent = new CommandTypes(
                "Set Maximum Output Current",
                "CwMA",
                0,
                "");

            public static readonly CommandTypes SetUpperSoftwareLimit = new CommandTypes(
                "Set Upper Software Limit",
                "CwUA",
                0,
                "");

            public static readonly CommandTypes SetLowerSoftwareLimit = new CommandTypes(
                "Set Lower Software Limit",
                "CwLA",
                0,
                "");

            public static readonly CommandTypes GetMaxOutputCurrent = new CommandTypes(
                "Get Maximum Output Current",
                "CrMA",
                9,
                "CMA");

            public static readonly CommandTypes GetUpperSoftwareLimit = new CommandTypes(
                "Get Upper Software Limit",
                "CrUA",
                9,
                "CUA");

            public static readonly CommandTypes GetLowerSoftwareLimit = new CommandTypes(
                "Get Lower Software Limit",
                "CrLA",
                9,
                "CLA");

            public static readonly CommandTypes EEPROMWrite = new CommandTypes(
                "Write To EEPROM",
                "Z",
                4,
                "");

            /// <summary>
            /// EEPROM read and write have no response identifier, so a reply to them cannot be
            /// recognised through FindCommandType.
            /// </summary>
            public static readonly CommandTypes EEPROMRead = new CommandTypes(
                "Read EEPROM",
                "D",
                259,
                "");

            public static readonly CommandTypes Reset = new CommandTypes(
                "Reset Into Boot Mode",
                "RESET",
                0,
                "");

            public static readonly CommandTypes NoDemo = new CommandTypes(
               "Set Demo Mode",
               "NODEMO",
               8,
               "yessir");

            public static readonly CommandTypes SetDriftGain = new CommandTypes(
                "Set Drift Gain",
                "Ow",
                11,
                "Ow");

            public static readonly CommandTypes GetDriftGain = new CommandTypes(
                "Get Drift Gain",
                "Or",
                8,
                "Or");

            /// <summary>
            /// Has no send identifier. It can only be returned by FindCommandType, for a reply
            /// starting with "E", and no other identifier starts with "E".
            /// </summary>
            public static readonly CommandTypes ErrorCommand = new CommandTypes(
                "Command Error Message",
                "",
                6,
                "E");
        }

        //--------------------------------------------------------------------------//
        public class FirmwareDefinition : IComparable
        {
            /// <summary>
            /// One firmware type and version paired with the lens identifiers, modes, features and
            /// commands it supports. CompareTo orders these by FirmwareVersion.
            /// </summary>
            public FirmwareTypeDescriptors TypeDescriptor { get; private set; }
            public List<OperationModes> SupportedOperationModes{ get; private set; }
            public List<LensDriver.Features> SupportedFeatures { get; private set; }
            public List<CommandTypes> SupportedCommandTypes { get; private set; }
            /// <summary>
            /// GetBestSuitedFirmwareDefinition uses this list for the lens-checked lookup.
            /// </summary>
            public List<string> CompatibleLensIdentifiers { get; private set; }
            public FirmwareVersion FirmwareVersion { get; private set; }
            public bool IsLegacyFirmware { get; private set; }

            /// <summary>
            /// Settable and mutable, unlike the other members. The constructor starts it empty, and
            /// the table adds tags straight to the list.
            /// </summary>
            public List<FirmwareTags> FirmwareTags {get; set;}



            //---------------------------------------------------------//
            public FirmwareDefinition(FirmwareTypeDescriptors mTypeDescriptor, FirmwareVersion mFirmwareVersion, List<string> mCompatibleLensIdentifiers = null, List<OperationModes> mSupportedOperationModes = null)
            {
                // Missing lens identifiers or modes become empty lists. Commands and features
                // always start empty and are filled through the Add methods.
                TypeDescriptor = mTypeDescriptor;
                FirmwareVersion = mFirmwareVersion;
                FirmwareTags = new List<FirmwareTags>();
                if (mCompatibleLensIdentifiers == null)
                    mCompatibleLensIdentifiers = new List<string>();
                if (mSupportedOperationModes == null)
                    mSupportedOperationModes = new List<OperationModes>();
                // A new instance has these properties still null, so the checks always create
                // fresh empty lists.
                if (SupportedCommandTypes == null)
                    SupportedCommandTypes = new List<CommandTypes>();
                if (SupportedFeatures == null)
                    SupportedFeatures = new List<LensDriver.Features>();
                // Stores the caller's list objects, not copies, so later Add or Remove calls
                // change those same lists.
                CompatibleLensIdentifiers = mCompatibleLensIdentifiers;
                SupportedOperationModes = mSupportedOperationModes;
            }
            //---------------------------------------------------------//
            public void AddCompatibleLensIdentifier(string identifier)
            {
                // Changes the list passed to the constructor, which the lookup reads on its next
                // call.
                CompatibleLensIdentifiers.Add(identifier);
            }
            //---------------------------------------------------------//
            public void RemoveCompatibleLensIdentifier(string identifier)
            {
                CompatibleLensIdentifiers.Remove(identifier);
            }
            //---------------------------------------------------------//
            public void AddOperationMode(OperationModes operationMode)
            {
                SupportedOperationModes.Add(operationMode);
            }
            //---------------------------------------------------------//
            public void AddOperationMode(List<OperationModes> operationModeList)
            {
                SupportedOperationModes.AddRange(operationModeList);
            }
            //---------------------------------------------------------//
            public void RemoveOperationMode(OperationModes operationMode)
            {
                SupportedOperationModes.Remove(operationMode);
            }

            public void AddFeature(List<LensDriver.Features> features)
            {
                SupportedFeatures.AddRange(features);
            }

            public void AddCommandType(CommandTypes commandType)
            {
                SupportedCommandTypes.Add(commandType);
            }

            public void AddCommandType(List<CommandTypes> commandTypeList)
            {
                SupportedCommandTypes.AddRange(commandTypeList);
            }

            public void RemoveCommandType(CommandTypes commandType)
            {
                SupportedCommandTypes.Remove(commandType);
            }

            /// <summary>
            /// Returns 1 for null, so null sorts first. Throws ArgumentException for any other
            /// type. Otherwise returns the result of comparing the two FirmwareVersion values.
            /// </summary>
            public int CompareTo(object obj)
            {
                if (obj == null) return 1;

                var firmwareDefinition = obj as FirmwareDefinition;
                if (firmwareDefinition != null)
                    return FirmwareVersion.CompareTo(firmwareDefinition.FirmwareVersion);
                else
                    throw new ArgumentException("Object is not a Firmware Version");
            }
        }

        /// <summary>
        /// Mutable availability flag for one LensValues entry. SetLensValueAvailableState changes
        /// it in place inside _lensValueStates.
        /// </summary>
        public class LensValueState
        {
            public LensValues LensValue { get; set; }
            public bool Available { get; set; }

            public LensValueState(LensValues mLensValue, bool mAvailable)
            {
                LensValue = mLensValue;
                Available = mAvailable;
            }
        }
        #endregion Inner classes
    }
}
