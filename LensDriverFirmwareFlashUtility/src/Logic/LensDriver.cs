/*
 * Drives a lens driver board over a serial port. It finds the port, opens it at 115200 baud 8N1,
 * runs a fixed startup sequence of handshake and version checks, then sends CRC-framed binary
 * commands and parses the CR LF terminated replies into public properties, announcing each change
 * through the Message event. Requests that need a reply are synchronous: the sender sets
 * _dontRunHandler so the DataReceived handler stays out of the way, writes the command, and
 * WaitForAnswer polls the port for up to 50 ms before handing the bytes to ProcessCommand. Set
 * commands that need no reply go into _jobQueue and are written one per tick of a 10 ms Forms
 * timer, which also polls temperature, analog input and actual position. The firmwareManager
 * instance holds the detected firmware version, type, error byte and lens state, and decides which
 * commands, modes and features are sent at all.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;
using System.Timers;
using System.Linq;
using Lens_Driver_Firmware_Flash_Utility.Dto;

namespace Lens_Driver_Firmware_Flash_Utility.Logic
{
	/// <summary>
	/// One instance owns one SerialPort. Every property below has a private setter and is written
	/// only here, some when a command is built and others when ProcessCommand decodes a reply.
	/// </summary>
	public class LensDriver
	{

		// ***** CONSTANTS ***** //
		static readonly object instanceLock = new object();

		/// <summary>
		/// Switches the Console output of debugMessage; it is true, so most decoded replies are
		/// logged.
		/// </summary>
		private static bool DEBUG_MODE = true;

		// ***** ENUMS ***** //
		public enum EventType
		{
			SensorControl, // Client controls current / focal power
			Timeout,
			CommunicationError,
			Initialization,
			Calibration, // Update calibration values
			OperationModeUpdate,
			DataAcquisition,
			ExpiredFirmwareVersion, // This version of the flash utility is outdated and cannot program this(newer) firmware version
			UnknownFirmwareVersion, 
			NewFirmwareVersionAvailable,
			WrongLensDriverHardwareType, // The detected lens driver board is a more recent compatible board. Firmware versioning is different
			LensDriverSerialNumber,
			CommunicationCRCError,
			FocalPowerModeError,
			Analog,
			SignalUpdate,
			CurrentUpdate,
			FocalPowerLimits, // DAC limits are changing...
			FocalPowerLimitsError, // Firmware is either too old or new diopter limits can't compensate the thermal drift and are rejected
			FocalPowerUpdate,
			SystemTimeConstantsUpdate,
			TemperatureUpdate,
			PositionUpdate,
			IncompatibleLensFirmwareType,
			CommandProcessError
		};

		public enum LimitType
		{
			Upper,
			Lower
		};

		/// <summary>
		/// Undefined is the state until the first mode reply arrives; SendSetOperationModeCommand
		/// has no command for it and returns without sending.
		/// </summary>
		public enum OperationModes
		{
			Undefined,
			Current,
			FocalPower,
			Sinusoidal,
			Triangular,
			Rectangular,
			Analog,
			PositionControlled
		};

		public enum Features
		{
			LegacyDriftCompensation,
			SingleStageDriftCompensation,
			DoubleStageDriftCompensation,
			DioptersTable
		};

		public enum Services
		{
			SensorControl
		};

		public enum ReadOrWrite
		{
			Read,
			Write
		};

		/// <summary>
		/// Raised synchronously on whichever thread produced the change: the caller's thread for
		/// synchronous requests and timer ticks, or the SerialPort event thread when ReceivedData
		/// dispatches a reply.
		/// </summary>
		public event LensDriverMessageEventHandler Message;

		public bool sensorControlAvailable { get; private set; }
		public bool sensorControlCalibrationAvailable { get; private set; }
		public string LensDriverSerialNumber { get; private set; }
		public string LensSerialNumber { get; private set; }
		public bool linkEstablished { get; private set; }
		public bool lensConnectionEstablished { get; private set; }
		public long lensConnectionDelay { get; private set; }

		/// <summary>
		/// Set only when ProcessCommand decodes a mode confirmation from the device, not when the
		/// mode command is sent.
		/// </summary>
		public OperationModes operationMode { get; private set; }
		public int focalPower { get; private set; }
		public int lowerFocalPowerLimit { get; private set; }
		public int upperFocalPowerLimit { get; private set; }
		public int currentLowerSoftwareLimit { get; private set; }
		public int currentUpperSoftwareLimit { get; private set; }
		public int currentDriftGain { get; private set; }
		public int maxCurrent { get; private set; }
		/// <summary>
		/// Updated when SendSetCurrentCommand builds a command, even if it only queues it, and
		/// again when a GetCurrent reply arrives.
		/// </summary>
		public int current { get; private set; }
		public int desiredPosition { get; private set; }
		public int actualPosition { get; private set; }
		public double temperature { get; private set; }
		public int analog { get; private set; }
		public int signalFrequency { get; private set; }
		public int signalLowerCurrentLevel { get; private set; }
		public int signalUpperCurrentLevel { get; private set; }
		/// <summary>
		/// Filled from the position-controlled mode reply and 0 until then, so before that reply
		/// SendSetDesiredLensPositionCommand without global limits clamps any nonzero target to 0.
		/// </summary>
		public int lowerPositionLimit { get; private set; }
		public int upperPositionLimit { get; private set; }
		static object _serialPortLocker = new object();
		private SerialPort _comport = new SerialPort();
		/// <summary>
		/// Forms timer, so Tick runs on the thread that pumps the UI message loop; queued writes
		/// and polls in one tick therefore never overlap each other.
		/// </summary>
		private System.Windows.Forms.Timer _jobTimer = new System.Windows.Forms.Timer();
		/// <summary>
		/// Holds CRC-framed set commands that need no reply. It is created with a size of 10 and
		/// drained one command per timer tick, or all at once by StopJobQueue(true).
		/// </summary>
		private FixedSizedQueue<byte[]> _jobQueue = new FixedSizedQueue<byte[]>(10);
		/// <summary>
		/// While true, ReceivedData returns at once, so WaitForAnswer is the only reader of a
		/// reply. It is set and cleared around every synchronous request.
		/// </summary>
		private bool _dontRunHandler = false;
		private object _connectionCheckTimerLock = new object();
		private string _deviceManagerHardwareIdentificationString;
		private System.Timers.Timer _timerConnectionCheck;

		/// <summary>
		/// Restarted by WaitForAnswer for each reply; its elapsed ticks are logged only for the
		/// actual-position reply.
		/// </summary>
		private System.Diagnostics.Stopwatch _comSpeedStopwatch = new System.Diagnostics.Stopwatch();

		/// <summary>
		/// Public and shared with callers. It stores version, type, branch, part number, lens
		/// identification and error byte taken from replies, and answers which commands, modes and
		/// features may be used.
		/// </summary>
		public FirmwareManager firmwareManager = new FirmwareManager();

		private CRC16IBM CRC16IBMCalculator;

		/// <summary>
		/// Poll intervals and last-poll times are in milliseconds and compared against DateTime.Now
		/// in JobTimer_Tick; the zero start values make the first tick poll all three.
		/// </summary>
		private int _analogInputReadInterval = 50;
		private long _lastAnalogReadUpdate = 0;

		private int _lensPositionReadInterval = 50;
		private long _lastLensPositionReadUpdate = 0;

		private long _temperatureReadInterval = 500;
		private long _lastTemperatureUpdate = 0;

		private bool _sensorControlEnabled;
		/// <summary>
		/// Accepted values for the first two characters of the driver serial number; any other
		/// prefix raises WrongLensDriverHardwareType instead of LensDriverSerialNumber.
		/// </summary>
		private List<string> _compatibleDriverHardware;

		private static LensDriver lensDriverInstance = null;

		/// <summary>
		/// Sets defaults used until the device reports real ones: current software limits of ±4095
		/// and maxCurrent 30000 stay until ReadAllCalibration replies arrive. The port is not
		/// opened here; Initialize does that, and the handlers wired below only see traffic once it
		/// is open.
		/// </summary>
		public LensDriver(string nlensDriverHardwareID)
		{
			LensDriverSerialNumber = string.Empty;
			LensSerialNumber = string.Empty;
            _compatibleDriverHardware = new List<string>{ "AH" };
            linkEstablished = false;
			lensConnectionEstablished = false;

			currentLowerSoftwareLimit = -4095;
			currentUpperSoftwareLimit = 4095;
			maxCurrent = 30000;
			currentDriftGain = 0;
			operationMode = OperationModes.Undefined;

			temperature = 0.0;

			_deviceManagerHardwareIdentificationString = nlensDriverHardwareID;
			analog = 0;

            sensorControlCalibrationAvailable = false;
			_sensorControlEnabled = false;

			CRC16IBMCalculator = new CRC16IBM();

			// Each tick writes at most one queued command, so a command waits one tick for every
			// command ahead of it, plus any blocking polls in between.
			_jobTimer.Interval = 10;
			_jobTimer.Tick += JobTimer_Tick;
			// Handles bytes that arrive while no synchronous request has set _dontRunHandler.
			_comport.DataReceived += ReceivedData;
		}

		/// <summary>
		/// Only changes the ID used by the next Initialize search; a port that is already open is
		/// not affected.
		/// </summary>
		public void SetLensDriverDeviceManagerFriendlyName(string nlensDriverHardwareID)
		{
			_deviceManagerHardwareIdentificationString = nlensDriverHardwareID;
		}

		/// <summary>
		/// The search result decides the port: several matches open a chooser dialog, where cancel
		/// aborts; exactly one match is used directly; none shows a message box and aborts. The
		/// result of LowLevelInitialize is dropped, so callers learn the outcome through Message
		/// events and linkEstablished.
		/// </summary>
		public void Initialize(OperationModes modeChannelA, bool compatibilityMode = false)
		{
			List<string> lensDrivers;
			string comPortName = string.Empty;
			bool abortStart = false;

			// The number of entries picks the branch below, and an entry is used directly as the
			// port name.
			lensDrivers = DeviceManager.DetectComDevice(_deviceManagerHardwareIdentificationString);

			if (lensDrivers.Count > 1)
			{
				// more than one lens driver available -> select lens driver that should be used
				Forms.ComPortChooser fCOMport = new Forms.ComPortChooser();
				fCOMport.loadPortSuggestions(lensDrivers);
				if (fCOMport.ShowDialog() == DialogResult.OK)
				{
					comPortName = fCOMport.selectedPort;
				}
				else
				{
					abortStart = true;
				}
			}
			else if (lensDrivers.Count == 1)
			{
				// exactly one lens driver available -> assume that this lens driver should be used
				comPortName = lensDrivers[0];
			}
			else
			{
				// no lens driver found
				MessageBox.Show("Lens Driver was not found. Please assure that the driver is installed and the board is connected to your PC.");
				abortStart = true;

			}

			if (!abortStart)
			{
				// Fixed line settings: 115200 baud, 8 data bits, no parity, one stop bit.
				LowLevelInitialize(comPortName, 115200, 8, Parity.None, StopBits.One, modeChannelA, compatibilityMode);
			}
		}

		/// <summary>
		/// Returns false if the port is already open, cannot be opened, or fails the firmware
		/// check; an open failure is shown in a message box. The order matters: version and type
		/// must be read before IsFirmwareVersionAndTypeSupported consults firmwareManager. The
		/// serial number, branch, part number and mode are requested only for supported firmware.
		/// </summary>
		private bool LowLevelInitialize(String PortName, int Baudrate, int DataBits, Parity _Parity, StopBits _StopBits, OperationModes modeChannelA, bool compatibilityMode = false)
		{
			if (!_comport.IsOpen)
			{
				_comport.BaudRate = Baudrate;
				_comport.DataBits = DataBits;
				_comport.StopBits = _StopBits;
				_comport.Parity = _Parity;
				_comport.PortName = PortName;
				_comport.DtrEnable = true;
				// Applies to blocking reads. WaitForAnswer reads only bytes already reported by
				// BytesToRead, so its own 50 ms window decides how long a request waits.
				_comport.ReadTimeout = 1000;

				try
				{
					FlushInBuffer();
					FlushOutBuffer();
					_comport.Open();
				}
				catch (Exception exc)
				{
					MessageBox.Show(exc.Message);
					return false;
				}

				linkEstablished = true; // Declare after flush & port open command, as before it could by chance be already Command Handshake that opens the com port

				// The handshake goes out first; ProcessCommand recognises its reply by the text
				// Ready.
				SendStartCommand();

				SendGetFirmwareVersionCommand();

				// If the firmware does not answer this request within the window, WaitForAnswer
				// applies the default configuration, so the check below still has a type to test.
				SendGetFirmwareTypeCommand();

                if (IsFirmwareVersionAndTypeSupported(compatibilityMode))
                {
                    // Only a notice: initialization goes on whether or not an upgrade is
                    // suggested.
                    if(firmwareManager.SuggestFirmwareUpgrade())
					    if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.NewFirmwareVersionAvailable, ""));
					
					SendGetLensDriverSerialNumberCommand();
					
					SendGetFirmwareBranchCommand();

					SendGetFirmwarePartNumberCommand();

					// Puts the device into the requested mode; unless it returns early, this also
					// starts the job timer, which has not run before this point.
					SendSetOperationModeCommand(modeChannelA);

                    if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.Initialization, ""));

					return true;
                }
				else
					return false;
			}
			else
			{
				return false;
			}
		}

        /// <summary>
        /// Checks run in order. Firmware that is explicitly unsupported is reported as
        /// ExpiredFirmwareVersion, and supported firmware passes. Any other firmware is
        /// ExpiredFirmwareVersion in compatibility mode and UnknownFirmwareVersion otherwise.
        /// Compatibility mode is handed to firmwareManager first so the checks below see it.
        /// </summary>
        private bool IsFirmwareVersionAndTypeSupported(bool compatibilityMode)
        {
			firmwareManager.SetCompatibilityMode(compatibilityMode);
			if (firmwareManager.IsFirmwareUnsupported())
			{
				if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.ExpiredFirmwareVersion, ""));
				return false;
				
			}
			else if (firmwareManager.IsFirmwareVersionAndTypeSupported())
			{
				return true;
			}
			else if (compatibilityMode && !firmwareManager.IsFirmwareVersionAndTypeSupported())
			{
				if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.ExpiredFirmwareVersion, ""));
				return false;
			}
			else
			{
				if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.UnknownFirmwareVersion, ""));
				return false;
			}
        }
		
		/// <summary>
		/// Does nothing on a closed port. Otherwise it leaves the job timer stopped, and the link
		/// can only be reopened through Initialize.
		/// </summary>
		public void Deinitialize()
		{
			if (_comport.IsOpen)
			{
				// SetZeroCurrent and SetZeroSignal enqueue their commands; StopJobQueue(true)
				// writes them before the port closes.
				SetZeroCurrent();
				SetZeroSignal();
				StopJobQueue(true);
				LowLevelDeinitialize();
			}
		}
		
		/// <summary>
		/// force skips the buffer flushes; Send passes it after a write failure. Initialization is
		/// raised on disconnect as well as on connect, so listeners must read linkEstablished to
		/// tell which happened.
		/// </summary>
		public bool LowLevelDeinitialize(bool force = false)
		{
			if (_comport.IsOpen)
			{
				try
				{
					if (!force)
					{
						FlushInBuffer();
						FlushOutBuffer();
					}

					_comport.Close();
					linkEstablished = false;
					lensConnectionEstablished = false;
					_sensorControlEnabled = false;
					if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.Initialization, ""));
					return true;
				}
				catch (Exception)
				{
					// Close can throw after the port is already closed; in that case the link
					// flags are still cleared and listeners are told.
					if (!_comport.IsOpen)
					{
				        linkEstablished = false;
				        lensConnectionEstablished = false;
						// If port is closed remove flag of ongoing communication anyway
						if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.Initialization, ""));
					}
					else
					{
					    MessageBox.Show("Could not disconnect from Lens Driver!");
					}

				    return false;
				}
			}
			else
			{
				// A port that is already closed counts as success.
				return true;
			}
		}

		// Check, if a service that requires hrdware adjustments to operate,
		// is available for current operation mode
		public bool IsServiceProvidedInCurrentOperationMode(Services service)
		{
			switch (service)
			{
				case Services.SensorControl:
					if (sensorControlCalibrationAvailable)
					{
				        if (operationMode == OperationModes.Current)
						    return true;
						else if (operationMode == OperationModes.FocalPower)
						    return true;
				    }
					return false;
				default:
					return false;
			}
		}

		/// <summary>
		/// Queues a zero current and raises CurrentUpdate. Zero is exempt from the software-limit
		/// clamping in SendSetCurrentCommand.
		/// </summary>
		private void SetZeroCurrent()
		{
			SendSetCurrentCommand(0, true, true);
		}

		/// <summary>
		/// Queues frequency 0 and both swing limits 0; all three are written on later ticks or by a
		/// draining StopJobQueue.
		/// </summary>
		private void SetZeroSignal()
		{
			SendSetFrequencyCommand(0, true);
			SendSetSignalCurrentCommand(0, LimitType.Lower, true);
			SendSetSignalCurrentCommand(0, LimitType.Upper, true);
		}

		/// <summary>
		/// Queues the stored lower focal power limit. That limit is known only after a focal power
		/// mode, limits or drift gain reply, and is 0 before that.
		/// </summary>
		private void SetMinimumFocalPower()
		{
			SendSetFocalPowerCommand((short)lowerFocalPowerLimit, true);
		}

		/// <summary>
		/// Each request blocks for its reply, and ProcessCommand stores max current, lower limit,
		/// upper limit and drift gain, raising Calibration each time. The drift gain is read only
		/// for firmware with legacy drift compensation.
		/// </summary>
		public void ReadAllCalibration()
		{
			SendCalibrationCommand(FirmwareManager.CommandTypes.GetMaxOutputCurrent);
			SendCalibrationCommand(FirmwareManager.CommandTypes.GetLowerSoftwareLimit);
			SendCalibrationCommand(FirmwareManager.CommandTypes.GetUpperSoftwareLimit);

			if (firmwareManager.IsFeatureSupported(Features.LegacyDriftCompensation))
			{
				SendCalibrationCommand(FirmwareManager.CommandTypes.GetDriftGain);
			}
		}

		/// <summary>
		/// Stores the error byte from a reply and re-evaluates the lens connection at once, so the
		/// EEPROM state is current before callers check mode support.
		/// </summary>
		public void SetErrorByte(byte errorByte)
		{
			firmwareManager.SetErrorByte(errorByte);
			CheckLensConnection();
		}

		
		/// <summary>
		/// Not connected with no EEPROM error becomes connected, and the lens serial number is
		/// requested; its reply can flag an incompatible lens. An EEPROM error means not connected.
		/// Already connected with no error changes nothing, so the serial number is read once per
		/// connection.
		/// </summary>
		public void CheckLensConnection()
		{
			if (!lensConnectionEstablished && !firmwareManager.GetErrorStatus(HardwareErrors.ErrorDescriptor.NoOrFaultyEEPROM))
			{
				// WORKAROUND
				lensConnectionEstablished = true; // tell the rest of the plant that connection is established now

				// When reached from a reply, this request is sent and awaited while ProcessCommand
				// is still handling the outer reply.
				SendGetLensSerialNumberCommand();
			}
			else if (firmwareManager.GetErrorStatus(HardwareErrors.ErrorDescriptor.NoOrFaultyEEPROM))
				lensConnectionEstablished = false;
		}

		// ***** COMMUNICATION COMMANDS - PUBLIC MEMBERS ***** //
		public void EnableDFUMode()
		{
			// Ignored without a link. The text RESET goes out with a CRC and no reply is awaited;
			// the handler flag is held only for the write.
			if (!linkEstablished) return;

			SendDFUModeCommand();
		}

		private void SendDFUModeCommand()
		{
			DisableReceivedEventHandler();
			Send(AddCRC(StringToByteArray("RESET")));
			EnableReceivedEventHandler();
		}

		// ***** COMMUNICATION COMMANDS - PRIVATE MEMBERS ***** //

		private void SendStartCommand()
		{
			// Unlike every other request, the handshake is sent without a CRC.
			FirmwareManager.CommandTypes commandType = FirmwareManager.CommandTypes.Handshake;
			DisableReceivedEventHandler();
			Send(StringToByteArray(commandType.SendCommandIdentifier));
			WaitForAnswer(commandType);
			EnableReceivedEventHandler();
		}

		private void SendGetLensDriverSerialNumberCommand()
		{
			// The reply is IR followed by eight characters, and their first two characters choose
			// between the LensDriverSerialNumber and WrongLensDriverHardwareType events.
			FirmwareManager.CommandTypes commandType = FirmwareManager.CommandTypes.GetDriverSerialNumber;
			DisableReceivedEventHandler();
			Send(AddCRC(StringToByteArray(commandType.SendCommandIdentifier)));
			WaitForAnswer(commandType);
			EnableReceivedEventHandler();
		}

		private void SendGetFirmwareVersionCommand()
		{
			// Sent without a support check; the V reply sets ActiveFirmwareVersion.
			FirmwareManager.CommandTypes commandType = FirmwareManager.CommandTypes.GetFirmwareVersion;
			DisableReceivedEventHandler();
			Send(AddCRC(StringToByteArray(commandType.SendCommandIdentifier)));
			WaitForAnswer(commandType);
			EnableReceivedEventHandler();
		}

		private void SendGetFirmwareTypeCommand()
		{
			FirmwareManager.CommandTypes commandType = FirmwareManager.CommandTypes.GetFirmwareType;
			DisableReceivedEventHandler();
			Send(AddCRC(StringToByteArray(commandType.SendCommandIdentifier)));
			WaitForAnswer(commandType);
			EnableReceivedEventHandler();
		}

		private void SendGetFirmwareBranchCommand()
		{
			FirmwareManager.CommandTypes commandType = FirmwareManager.CommandTypes.GetFirmwareBranch;
			// Skipped when firmwareManager reports that the detected firmware lacks the command;
			// in that case no request is sent for it.
			if (!firmwareManager.IsCommandSupported(commandType)) return;
			DisableReceivedEventHandler();
			Send(AddCRC(StringToByteArray(commandType.SendCommandIdentifier)));
			WaitForAnswer(commandType);
			EnableReceivedEventHandler();
		}

		private void SendGetFirmwarePartNumberCommand()
		{
			FirmwareManager.CommandTypes commandType = FirmwareManager.CommandTypes.GetFirmwarePartNumber;
			if (!firmwareManager.IsCommandSupported(commandType)) return;
			DisableReceivedEventHandler();
			Send(AddCRC(StringToByteArray(commandType.SendCommandIdentifier)));
			WaitForAnswer(commandType);
			EnableReceivedEventHandler();
		}

		private void SendGetLensSerialNumberCommand()
		{
			FirmwareManager.CommandTypes commandType = FirmwareManager.CommandTypes.GetLensSerialNumber;
			if (!firmwareManager.IsCommandSupported(commandType)) return;
			DisableReceivedEventHandler();
			Send(AddCRC(StringToByteArray(commandType.SendCommandIdentifier)));
			WaitForAnswer(commandType);
			EnableReceivedEventHandler();
		}

		/// <summary>
		/// Stops the timer, silences the handler, sends the mode command and waits for its
		/// confirmation; it is the confirmation that sets operationMode in ProcessCommand. With
		/// zeroInitialization, values for the confirmed mode are reset through queued commands that
		/// are written once the timer restarts. triggerEvent only controls the OperationModeUpdate
		/// event of the mode reply.
		/// </summary>
		public void SendSetOperationModeCommand(OperationModes newMode, bool zeroInitialization = false, bool triggerEvent = true)
		{
			if (!firmwareManager.IsOperationModeSupportedByFirmwareAndLens(newMode)) return;

			StopJobQueue();

			DisableReceivedEventHandler();

			FirmwareManager.CommandTypes commandType;
			byte[] command;
			switch (newMode)
			{
				case OperationModes.Current:
					commandType = FirmwareManager.CommandTypes.SetCurrentMode;
					command = AddCRC(StringToByteArray(commandType.SendCommandIdentifier));
					break;
				case OperationModes.FocalPower:
					commandType = FirmwareManager.CommandTypes.SetFocalPowerMode;
					command = AddCRC(StringToByteArray(commandType.SendCommandIdentifier));
					break;
				case OperationModes.Rectangular:
					commandType = FirmwareManager.CommandTypes.SetRectangularMode;
					command = AddCRC(StringToByteArray(commandType.SendCommandIdentifier));
					break;
				case OperationModes.Sinusoidal:
					commandType = FirmwareManager.CommandTypes.SetSinusoidalMode;
					command = AddCRC(StringToByteArray(commandType.SendCommandIdentifier));
					break;
				case OperationModes.Triangular:
					commandType = FirmwareManager.CommandTypes.SetTriangularMode;
					command = AddCRC(StringToByteArray(commandType.SendCommandIdentifier));
					break;
				case OperationModes.Analog:
					commandType = FirmwareManager.CommandTypes.SetAnalogMode;
					command = AddCRC(StringToByteArray(commandType.SendCommandIdentifier));
					break;
				case OperationModes.PositionControlled:
					commandType = FirmwareManager.CommandTypes.SetPositionControlledMode;
					command = AddCRC(StringToByteArray(commandType.SendCommandIdentifier));
					break;
				default:
					return;
			};

			if (!firmwareManager.IsCommandSupported(commandType)) return;

			if (newMode != OperationModes.Undefined)
			{
				Send(command);
				WaitForAnswer(commandType, triggerEvent);
			}

			// reset operation mode dependent values e. g. signal current, focal power
			if (zeroInitialization)
			{
				// operationMode here is already the mode confirmed by the reply above, or still
				// the old mode if no confirmation came.
				if (operationMode == OperationModes.Current)
				{
					SetZeroCurrent();
				}
				else if (operationMode == OperationModes.FocalPower)
				{
					SetMinimumFocalPower();
				}
				else if(operationMode == OperationModes.Sinusoidal || operationMode == OperationModes.Triangular || operationMode == OperationModes.Rectangular)
				{
					SetZeroSignal();
				}
			}

			
			EnableReceivedEventHandler();
		    StartJobQueue();
		}

		/// <summary>
		/// Clamps nonzero values to the software limits, encodes the value as a big-endian 16-bit
		/// word and queues it by default. With the default limits, 5000 becomes 4095 and is sent as
		/// 0x0F 0xFF; -1 is in range and sent as 0xFF 0xFF; 0 is never clamped.
		/// </summary>
		public void SendSetCurrentCommand(short newCurrent, bool useQueue = true, bool triggerEvent = true)
		{
			if (!linkEstablished) return;

			FirmwareManager.CommandTypes commandType = FirmwareManager.CommandTypes.SetCurrent;
			if (!firmwareManager.IsCommandSupported(commandType)) return;

			if (newCurrent < currentLowerSoftwareLimit && newCurrent != 0) newCurrent = (short)currentLowerSoftwareLimit;
			if (newCurrent > currentUpperSoftwareLimit && newCurrent != 0) newCurrent = (short)currentUpperSoftwareLimit;

			byte[] data = { (byte)((newCurrent >> 8) & 0xff), (byte)((newCurrent >> 0) & 0xff) };

			byte[] command;

			// Type A firmware 1.x with a minor version below 7 receives the fixed identifier A
			// instead of the command type's own identifier; 1.6 takes this branch, 1.7 does not.
			if (firmwareManager.ActiveFirmwareTypeDescriptor == FirmwareManager.FirmwareTypeDescriptors.A && firmwareManager.ActiveFirmwareVersion.minor < 7 && firmwareManager.ActiveFirmwareVersion.major == 1)
			{
				command = AddCRC(Combine(StringToByteArray("A"), data));
			}
			else
				command = AddCRC(Combine(StringToByteArray(commandType.SendCommandIdentifier), data));
            
			if(useQueue)
			{
				addSerialJob(command);
			}
			else
			{
				Send(command);
			}
			
			// When queued, the value is stored before the device has received it.
			current = newCurrent;

			if (triggerEvent)
			{
				if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.CurrentUpdate, ""));
			}
		}

		/// <summary>
		/// Written directly, not queued, and without a support check. Nonzero targets are clamped
		/// to the reported position limits, or to 0..1024 with useGlobalLimits, so 1500 becomes
		/// 1024. The value fills the first two of four payload bytes, big-endian, and the last two
		/// are zero.
		/// </summary>
		public void SendSetDesiredLensPositionCommand(short newLensPosition, bool triggerEvent = true, bool useGlobalLimits = false)
		{
			if (!linkEstablished) return;

			FirmwareManager.CommandTypes commandType = FirmwareManager.CommandTypes.SetDesiredPosition;

			if (!useGlobalLimits)
			{
				if (newLensPosition < lowerPositionLimit && newLensPosition != 0) newLensPosition = (short)lowerPositionLimit;
				if (newLensPosition > upperPositionLimit && newLensPosition != 0) newLensPosition = (short)upperPositionLimit;
			}
			else
			{
				if (newLensPosition < 0) newLensPosition = 0;
				if (newLensPosition > 1024) newLensPosition = 1024;
			}
			

			byte[] data = { (byte)((newLensPosition >> 8) & 0xff), (byte)((newLensPosition >> 0) & 0xff), 0, 0 };

			byte[] command = AddCRC(Combine(StringToByteArray(commandType.SendCommandIdentifier), data));

			Send(command);
			desiredPosition = newLensPosition;
			if (triggerEvent)
			{
				if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.PositionUpdate, ""));
			}
		}

		/// <summary>
		/// Pauses the queue and the handler around the request. The PH reply sets desiredPosition
		/// and raises PositionUpdate; four zero payload bytes pad the request.
		/// </summary>
		public void SendGetDesiredLensPositionCommand()
		{
			FirmwareManager.CommandTypes commandType = FirmwareManager.CommandTypes.GetDesiredPosition;

			if (!linkEstablished) return;
			if (!firmwareManager.IsCommandSupported(commandType)) return;
			StopJobQueue();
			DisableReceivedEventHandler();
			byte[] data = new byte[4];
			byte[] command = AddCRC(Combine(StringToByteArray(commandType.SendCommandIdentifier), data));
			Send(command);
			WaitForAnswer(commandType);
			StartJobQueue();
            EnableReceivedEventHandler();
		}

		/// <summary>
		/// Polled by the job timer. The input buffer is flushed first so that stale bytes cannot be
		/// read as this reply; a GHA reply value of -1 marks the position sensor as unavailable.
		/// </summary>
		private void SendGetActualLensPositionCommand()
		{
			FirmwareManager.CommandTypes commandType = FirmwareManager.CommandTypes.GetActualPosition;

			if (!linkEstablished) return;
			if (!firmwareManager.IsCommandSupported(commandType)) return;

			DisableReceivedEventHandler();
			FlushInBuffer();
			byte[] command = AddCRC(StringToByteArray(commandType.SendCommandIdentifier));
			Send(command);
			WaitForAnswer(commandType);
			EnableReceivedEventHandler();
		}

		/// <summary>
		/// Sends two zero payload bytes; the A reply updates current and raises CurrentUpdate.
		/// </summary>
		public void SendGetCurrentCommand()
		{
			FirmwareManager.CommandTypes commandType = FirmwareManager.CommandTypes.GetCurrent;

			if (!linkEstablished) return;
			if (!firmwareManager.IsCommandSupported(commandType)) return;

			StopJobQueue();
			DisableReceivedEventHandler();
			byte[] data = new byte[2];
			byte[] command = AddCRC(Combine(StringToByteArray(commandType.SendCommandIdentifier), data));
			Send(command);
			WaitForAnswer(commandType);
			StartJobQueue();
			EnableReceivedEventHandler();
		}

		/// <summary>
		/// Always queued, and focalPower holds the requested value from then on until a PD reply
		/// replaces it. No clamping happens here; the payload is the value big-endian followed by
		/// two zero bytes.
		/// </summary>
		public void SendSetFocalPowerCommand(short newFocalPower, bool triggerEvent = true)
		{
			FirmwareManager.CommandTypes commandType = FirmwareManager.CommandTypes.SetFocalPower;

			if (!linkEstablished) return;
			if (!firmwareManager.IsCommandSupported(commandType)) return;

			byte[] data = { (byte)((newFocalPower >> 8) & 0xff), (byte)((newFocalPower >> 0) & 0xff), 0, 0 };
			byte[] command = AddCRC(Combine(StringToByteArray(commandType.SendCommandIdentifier), data));
			addSerialJob(command);
			focalPower = newFocalPower;

			if (triggerEvent)
			{
				if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.FocalPowerUpdate, ""));
			}
		}

		/// <summary>
		/// The PD reply carries the focal power in bytes 2 and 3, read as signed 16-bit.
		/// </summary>
		public void SendGetFocalPowerCommand()
		{
			FirmwareManager.CommandTypes commandType = FirmwareManager.CommandTypes.GetFocalPower;

			if (!linkEstablished) return;
			if (!firmwareManager.IsCommandSupported(commandType)) return;
			StopJobQueue();

			DisableReceivedEventHandler();
			byte[] data = new byte[4];
			byte[] command = AddCRC(Combine(StringToByteArray(commandType.SendCommandIdentifier), data));
			Send(command);
			WaitForAnswer(commandType);

			StartJobQueue();

			EnableReceivedEventHandler();
		}

		/// <summary>
		/// Converts both temperatures with firmwareManager and sends upper before lower, each
		/// big-endian. The PT reply carries an error byte and new focal power limits; if focal
		/// power mode is active but no longer supported, the driver falls back to Current mode.
		/// </summary>
		public void SendSetTemperatureLimitsCommand(double lowerOperatingTemperature, double upperOperatingTemperature)
		{
			FirmwareManager.CommandTypes commandType = FirmwareManager.CommandTypes.SetTemperatureLimits;

			if (!linkEstablished) return;
			if (!firmwareManager.IsCommandSupported(commandType)) return;

			DisableReceivedEventHandler();

			short conversionResultLower = firmwareManager.ConvertTemperatureToBinary(lowerOperatingTemperature);
			short conversionResultUpper = firmwareManager.ConvertTemperatureToBinary(upperOperatingTemperature);

			byte[] data =
			{
				(byte)((conversionResultUpper >> 8) & 0xff),
				(byte)((conversionResultUpper >> 0) & 0xff),
				(byte)((conversionResultLower >> 8) & 0xff),
				(byte)((conversionResultLower >> 0) & 0xff)
			};
			byte[] command = AddCRC(Combine(StringToByteArray(commandType.SendCommandIdentifier), data));
			Send(command);
			WaitForAnswer(commandType);
			EnableReceivedEventHandler();
		}

		/// <summary>
		/// The frequency is a 32-bit big-endian value, so 1000 is sent as 0x00 0x00 0x03 0xE8. It
		/// is queued, and signalFrequency is updated at once.
		/// </summary>
		public void SendSetFrequencyCommand(int frequency, bool triggerEvent = true)
		{
			FirmwareManager.CommandTypes commandType = FirmwareManager.CommandTypes.SetFrequency;

			if (!linkEstablished) return;
			if (!firmwareManager.IsCommandSupported(commandType)) return;

			byte[] data = { (byte)(frequency >> 24 & 0xff), (byte)(frequency >> 16 & 0xff), (byte)(frequency >> 8 & 0xff), (byte)(frequency & 0xff) };
			signalFrequency = frequency;
			byte[] command = AddCRC(Combine(StringToByteArray(commandType.SendCommandIdentifier), data));
			addSerialJob(command);

			if (triggerEvent)
			{
				if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.SignalUpdate, ""));
			}
		}

		/// <summary>
		/// Uses the same clamping as SendSetCurrentCommand. Upper or Lower picks the swing-limit
		/// command and the property that is updated; if that command is unsupported, nothing is
		/// stored or sent and no event fires.
		/// </summary>
		public void SendSetSignalCurrentCommand(short current, LimitType type, bool triggerEvent = true)
		{
			if (!linkEstablished) return;
			FirmwareManager.CommandTypes commandType;

			if (current < currentLowerSoftwareLimit && current != 0) current = (short)currentLowerSoftwareLimit;
			if (current > currentUpperSoftwareLimit && current != 0) current = (short)currentUpperSoftwareLimit;

			byte[] data = { (byte)((current >> 8) & 0xff), (byte)((current >> 0) & 0xff), 0, 0 };
			byte[] command;

			if (type == LimitType.Upper)
			{
				commandType = FirmwareManager.CommandTypes.SetUpperCurrentSwingLimit;
				if (!firmwareManager.IsCommandSupported(commandType)) return;

				signalUpperCurrentLevel = current;
				command = AddCRC(Combine(StringToByteArray(commandType.SendCommandIdentifier), data));
				addSerialJob(command);
			}
			else
			{
				commandType = FirmwareManager.CommandTypes.SetLowerCurrentSwingLimit;
				if (!firmwareManager.IsCommandSupported(commandType)) return;

				signalLowerCurrentLevel = current;
				command = AddCRC(Combine(StringToByteArray(commandType.SendCommandIdentifier), data));
				addSerialJob(command);
			}

			if (triggerEvent)
			{
				if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.SignalUpdate, ""));
			}
		}

		/// <summary>
		/// Polled at most every 500 ms by the job timer, without a support check. The TA reply
		/// updates the error byte, the temperature and whether a temperature is available.
		/// </summary>
		private void SendGetTemperatureCommand()
		{
			FirmwareManager.CommandTypes commandType = FirmwareManager.CommandTypes.GetTemperature;

			if (!linkEstablished) return;

			DisableReceivedEventHandler();
			FlushInBuffer();
			byte[] command = AddCRC(StringToByteArray(commandType.SendCommandIdentifier));
			Send(command);
			WaitForAnswer(commandType);
			EnableReceivedEventHandler();
		}

		/// <summary>
		/// Polled at most every 50 ms; bytes 3 and 4 of the GAA reply give analog.
		/// </summary>
		private void SendGetAnalogInputCommand()
		{
			FirmwareManager.CommandTypes commandType = FirmwareManager.CommandTypes.GetAnalogInput;

			if (!linkEstablished) return;
			if (!firmwareManager.IsCommandSupported(commandType)) return;

			DisableReceivedEventHandler();
			FlushInBuffer();
			byte[] command = AddCRC(StringToByteArray(commandType.SendCommandIdentifier));
			Send(command);
			WaitForAnswer(commandType);
			EnableReceivedEventHandler();
		}

		// ***** CALIBRATION ***** //
		public void SendCalibrationCommand(FirmwareManager.CommandTypes commandType, short dataPayload = 0)
		{
			if (!linkEstablished) return;
			if (!firmwareManager.IsCommandSupported(commandType)) return;

			StopJobQueue();
			DisableReceivedEventHandler();
			FlushInBuffer();

			byte[] data = { (byte)((dataPayload >> 8) & 0xff), (byte)((dataPayload >> 0) & 0xff) };

			byte[] command = new byte[8];
			string commandString = string.Empty;

			if (commandType == FirmwareManager.CommandTypes.GetLowerSoftwareLimit)
			{
				commandString = commandType.SendCommandIdentifier;
				command = AddCRC(Combine(StringToByteArray(commandString), data));
			}
			else if (commandType == FirmwareManager.CommandTypes.GetUpperSoftwareLimit)
			{
				commandString = commandType.SendCommandIdentifier;
				command = AddCRC(Combine(StringToByteArray(commandString), data));
			}
			else if (commandType == FirmwareManager.CommandTypes.GetMaxOutputCurrent)
			{
				commandString = commandType.SendCommandIdentifier;
				command = AddCRC(Combine(StringToByteArray(commandString), data));
			}
			else if (commandType == FirmwareManager.CommandTypes.GetDriftGain)
			{
				commandString = commandType.SendCommandIdentifier;
				data = new byte[2];
				command = AddCRC(Combine(StringToByteArray(commandString), data));
			}
			else if (commandType == FirmwareManager.CommandTypes.SetLowerSoftwareLimit)
			{
				commandString = commandType.SendCommandIdentifier;
				// Keeps the lower limit below the stored upper one: with an upper limit of 4095, a
				// requested 5000 becomes 4094.
				if (dataPayload > currentUpperSoftwareLimit)
				{
					dataPayload = (short)(currentUpperSoftwareLimit - 1);
					data = new byte[] { (byte)((dataPayload >> 8) & 0xff), (byte)((dataPayload >> 0) & 0xff) };
				}
				command = AddCRC(Combine(StringToByteArray(commandString), data));
			}
			else if (commandType == FirmwareManager.CommandTypes.SetUpperSoftwareLimit)
			{
				commandString = commandType.SendCommandIdentifier;
				// Keeps the upper limit above the stored lower one: with a lower limit of -4095, a
				// requested -5000 becomes -4094.
				if (dataPayload < currentLowerSoftwareLimit)
				{
					dataPayload = (short)(currentLowerSoftwareLimit + 1);
					data = new byte[] { (byte)((dataPayload >> 8) & 0xff), (byte)((dataPayload >> 0) & 0xff) };
				}
				command = AddCRC(Combine(StringToByteArray(commandString), data));
			}
			else if (commandType == FirmwareManager.CommandTypes.SetMaxOutputCurrent)
			{
				commandString = commandType.SendCommandIdentifier;
				command = AddCRC(Combine(StringToByteArray(commandString), data));
			}
			else if (commandType == FirmwareManager.CommandTypes.SetDriftGain)
			{
				commandString = commandType.SendCommandIdentifier;
				command = AddCRC(Combine(StringToByteArray(commandString), data));
			}

			Send(command);
			WaitForAnswer(commandType);
			EnableReceivedEventHandler();
			StartJobQueue();
		}

		/// <summary>
		/// No link check here; Send skips the write later if the port is closed by then.
		/// </summary>
		private void addSerialJob(byte[] job)
		{
			_jobQueue.Enqueue(job);
		}

		/// <summary>
		/// Stopping the timer halts both queued writes and polling. With emptyQueue every remaining
		/// command is written immediately; otherwise the commands stay queued for the next
		/// StartJobQueue.
		/// </summary>
		private void StopJobQueue(bool emptyQueue = false)
		{
			_jobTimer.Stop();
			byte[] job;
			while (emptyQueue && _jobQueue.TryDequeue(out job))
			{
				Send(job);
			}
		}

		private void StartJobQueue()
		{
			_jobTimer.Start();
		}

		/// <summary>
		/// Writes the next queued command, then reads temperature, analog input and actual
		/// position each when its interval has passed.
		/// </summary>
		private void JobTimer_Tick(object sender, EventArgs e)
		{
			byte[] job;
			if (_jobQueue.TryDequeue(out job))
			{
				Send(job);
			}

			// Milliseconds from DateTime.Now. Each poll below runs once its interval has passed
			// since its last run, so temperature is read at most every 500 ms. Each poll can block
			// for up to the 50 ms reply window, so a tick with all three due can take about 150
			// ms.
			long now = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
			if (now - _lastTemperatureUpdate >= _temperatureReadInterval)
			{
				_lastTemperatureUpdate = now;
				SendGetTemperatureCommand();
			}
			if (now - _lastAnalogReadUpdate >= _analogInputReadInterval)
			{
				_lastAnalogReadUpdate = now;
				SendGetAnalogInputCommand();
			}
			if (now - _lastLensPositionReadUpdate >= _lensPositionReadInterval)
			{
				_lastLensPositionReadUpdate = now;
				SendGetActualLensPositionCommand();
			}
		}

		// ***** LOW LEVEL COMMUNICATION ***** //

		public void Send(String s)
		{
			if (_comport.IsOpen)
			{
				try
				{
					_comport.Write(s);
				}
				catch (Exception)
				{
					LowLevelDeinitialize(true);
				}
			}
		}

		/// <summary>
		/// Discards unsent output first, so only this command is pending. Any write exception calls
		/// LowLevelDeinitialize(true), which clears linkEstablished, and later commands that check
		/// it return early.
		/// </summary>
		public void Send(byte[] s)
		{
			if (_comport.IsOpen)
			{
				try
				{
					_comport.DiscardOutBuffer();
					_comport.Write(s, 0, s.Length);
				}
				catch (Exception)
				{
					LowLevelDeinitialize(true);
				}
			}
		}

		private List<int> MyIndexOfSequence(byte[] buffer, byte[] pattern, int startIndex)
		{

			List<int> positions = new List<int>();
			for (int i = Array.IndexOf(buffer, pattern[0], startIndex);
				 i >= 0 && i <= buffer.Length - pattern.Length;
				 i = Array.IndexOf(buffer, pattern[0], i + pattern.Length))
			{
				byte[] segment = new byte[pattern.Length];
				Buffer.BlockCopy(buffer, i, segment, 0, pattern.Length);
				if (segment.SequenceEqual<byte>(pattern))
					positions.Add(i);
			}
			return positions;
		}

		/// <summary>
		/// Polls BytesToRead in a busy loop until the collected bytes end in CR LF (13, 10), more
		/// than 30 bytes pile up, or 50 ms pass since entry. Only a terminated reply reaches
		/// ProcessCommand. Overflow raises CommunicationError, and a timeout raises Timeout, except
		/// for GetFirmwareType.
		/// </summary>
		private void WaitForAnswer(FirmwareManager.CommandTypes commandType, bool triggerEvent = true)
		{
			if (!_comport.IsOpen) return;

			long timeStamp = DateTime.Now.Ticks;
			List<byte> arduinoReceive = new List<byte>();
			int timeout = 50;
			bool isTooLong = false;
			bool isTimeout = false;

			// Restarted for each request, so the measured time covers only the wait, not the
			// write.
			_comSpeedStopwatch.Reset();
			_comSpeedStopwatch.Start();

			while (true)
			{
				// The reply window ends timeout (50) ms after the command was sent.
				if ((DateTime.Now.Ticks - timeStamp) > TimeSpan.TicksPerMillisecond * timeout)
				{
					isTimeout = true;
					break;
				}
				// Checked before each read, so the loop stops on the next pass after the count
				// goes above 30.
				if (arduinoReceive.Count > 30)
				{
					isTooLong = true;
					break;
				}
				if (_comport.BytesToRead > 0)
				{
					int bytesToRead = _comport.BytesToRead;
					byte[] response = new byte[bytesToRead];
					try
					{
						_comport.Read(response, 0, bytesToRead);
					}
					catch (Exception exc)
					{
						// After a read failure the loop ends with neither flag set, so the bytes
						// received so far still go to ProcessCommand.
						MessageBox.Show("Could not read from serial port.\nMessage: " + exc.Message);
						break;
					}

					arduinoReceive.AddRange(response.ToList());

					// The terminator test looks only at the last two bytes collected, so a reply
					// split across several reads is still found once its end arrives.
					if (arduinoReceive.Count >= 2)
					{
						if (arduinoReceive[arduinoReceive.Count - 1] == 10 && arduinoReceive[arduinoReceive.Count - 2] == 13)
						{
							break;
						} 
					}
				}
			}
			_comSpeedStopwatch.Stop();

			// Answer was too long or got no answer?
			if (isTimeout)
			{
				if(commandType == FirmwareManager.CommandTypes.GetFirmwareType) // driver is an A01v06xx or lower
				{
					// command not supported by A01v0600 -> assume A Type
					firmwareManager.SetDefaultFirmwareConfiguration();
				}
				else
				{
					// The Timeout event carries the command description, so listeners can tell
					// which request went unanswered.
					if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.Timeout, commandType.CommandDescription));
				}
			}
			else if(isTooLong)
			{
				if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.CommunicationError, ""));
			}
			else
			{
				ProcessCommand(arduinoReceive, commandType, triggerEvent);
			}
		}

		/// <summary>
		/// Decodes one or more replies from the front of receivedBytes by their leading prefix,
		/// stores the values, raises events and removes that reply's ResponseLength bytes, then
		/// calls itself on the rest. An unknown prefix clears the list and ends the recursion. Each
		/// length check runs before its Substring because &amp;&amp; short-circuits, and
		/// commandType is used only to describe the request in error text.
		/// </summary>
		private void ProcessCommand(List<byte> receivedBytes, FirmwareManager.CommandTypes commandType, bool triggerEvent)
		{
			string result = Encoding.ASCII.GetString(receivedBytes.ToArray());

			// Only an exact three-byte N CR LF counts as a CRC error report from the device.
			if (result == "N\r\n")
			{
				receivedBytes.RemoveRange(0, 3);
				if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.CommunicationCRCError, ""));
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.ErrorCommand.ResponseLength &&
				result.Substring(0, 1) == "E")
			{
				// Byte 1 is the error code. Codes other than 1 to 4 leave the text empty, giving
				// just ": " followed by the description.
				int cmdErrID = receivedBytes[1];
				string cmdError = string.Empty;
				switch (cmdErrID)
				{
					case 1:
						cmdError = "CRC Error";
						break;
					case 2:
						cmdError = "Command not available in current firmware type";
						break;
					case 3:
						cmdError = "Command not recognized";
						break;
					case 4:
						cmdError = "Unknown Lens";
						break;
				}
				cmdError += ": " + commandType.CommandDescription;
				if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.CommandProcessError, cmdError));
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.ErrorCommand.ResponseLength);
				debugMessage("Command Process Error", -1);
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.Handshake.ResponseLength &&
					 result.Substring(0, 5) == "Ready")
			{
				//empty response
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.Handshake.ResponseLength);
				debugMessage("Received Ready", -1);
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.GetDriverSerialNumber.ResponseLength &&
					 result.Substring(0, 2) == "IR")
			{
				// Characters 2 to 9 of the reply; IRAHxxxxxx gives AHxxxxxx, whose prefix AH is in
				// the compatible list.
				LensDriverSerialNumber = result.Substring(2,8);

				if (_compatibleDriverHardware.Contains(LensDriverSerialNumber.Substring(0, 2)))
				{
					// normal
					 if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.LensDriverSerialNumber, ""));
				}
				else
				{
					// wrong lens driver hardware type detected + higher hw rev detected (relevant for firmware numbering)
					 if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.WrongLensDriverHardwareType, ""));
				}

				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.GetDriverSerialNumber.ResponseLength);
				debugMessage("Received Lens Driver serial number", -1);
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.GetFirmwareVersion.ResponseLength &&
					 result.Substring(0, 1) == "V")
			{
				// Bytes 1 and 2 are major and minor. Build and revision are read as 16-bit
				// big-endian from bytes 3 to 6 only when at least 7 bytes exist; otherwise they
				// keep the constructor values. For example, V,1,7,0x00,0x05,0x01,0x02 gives
				// 1.7.5.258.
				FirmwareVersion newFirmwareVersion = new FirmwareVersion(1, 0, 0, 0);
				newFirmwareVersion.major = receivedBytes[1];
				newFirmwareVersion.minor = receivedBytes[2];
				if (!(receivedBytes.Count < 7))
				{
					newFirmwareVersion.build = (receivedBytes[3] << 8) | receivedBytes[4];
					newFirmwareVersion.revision = (receivedBytes[5] << 8) | receivedBytes[6];
				}

				firmwareManager.ActiveFirmwareVersion = newFirmwareVersion;
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.GetFirmwareVersion.ResponseLength);
				debugMessage("Received Fimware version", -1);
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.GetFirmwarePartNumber.ResponseLength &&
					result.Substring(0, 1) == "J")
			{
				// A 24-bit big-endian part number from bytes 1 to 3, so 0x01 0x02 0x03 gives
				// 66051.
				firmwareManager.ActiveFirmwarePartNumber = receivedBytes[1] << 16 | receivedBytes[2] << 8 | receivedBytes[3];
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.GetFirmwarePartNumber.ResponseLength);
				debugMessage("Received Fimware Part Number", -1);
			}
			  else if (receivedBytes.Count >= FirmwareManager.CommandTypes.GetFirmwareBranch.ResponseLength &&
					 result.Substring(0, 1) == "F")
			{
				// Byte 1 as a decimal string padded to two digits, so 3 gives "03" and 12 gives
				// "12".
				firmwareManager.ActiveFirmwareBranch = receivedBytes[1].ToString().PadLeft(2,'0');
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.GetFirmwareBranch.ResponseLength);
				debugMessage("Branch received", -1);
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.GetFirmwareType.ResponseLength &&
					 result.Substring(0, 1) == "H")
			{
				// firmwareManager maps byte 1 to a type descriptor; the type and the version
				// decide whether SendSetCurrentCommand uses the fixed identifier A.
				firmwareManager.ActiveFirmwareTypeDescriptor = firmwareManager.ParseFirmwareType(receivedBytes[1]);
				
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.GetFirmwareType.ResponseLength);
				debugMessage("Firmware type received", -1);
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.GetLensSerialNumber.ResponseLength &&
			   result.Substring(0, 1) == "X")
			{
				// Characters 1 to 8 are the lens serial number, and the first two of them are the
				// lens identification that firmwareManager checks for compatibility.
				LensSerialNumber = result.Substring(1, 8);
				firmwareManager.ActiveLensIdentification = result.Substring(1, 2);
				if (!firmwareManager.IsLensTypeCompatible())
				{
					if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.IncompatibleLensFirmwareType, ""));
				}
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.GetLensSerialNumber.ResponseLength);
				debugMessage("Lens Serialnumber received", -1);
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.GetCurrent.ResponseLength &&
			   result.Substring(0, 1) == "A")
			{
				// Bytes 1 and 2 are read as signed 16-bit through the short cast, so 0xFF 0xFF
				// reads as -1.
				current = (short)(receivedBytes[1] << 8 | receivedBytes[2]);
				if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.CurrentUpdate, ""));
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.GetCurrent.ResponseLength);
				debugMessage("Current received", -1);
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.GetAnalogInput.ResponseLength &&
						result.Substring(0, 3) == "GAA")
			{
				analog = (short)(receivedBytes[3] << 8 | receivedBytes[4]);
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.GetAnalogInput.ResponseLength);
				debugMessage("Received analog value", -1);
				if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.Analog, ""));
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.GetActualPosition.ResponseLength &&
						result.Substring(0, 3) == "GHA")
			{
				actualPosition = (short)(receivedBytes[3] << 8 | receivedBytes[4]);
				// The short cast makes 0xFF 0xFF read as -1, which marks the position value as
				// unavailable; any other value marks it available.
				if (actualPosition == -1)
				{
					firmwareManager.SetLensValueAvailableState(FirmwareManager.LensValues.Position, false);
				}
				else
				{
					firmwareManager.SetLensValueAvailableState(FirmwareManager.LensValues.Position, true); // tell firmware that there is a sensor connected
				}
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.GetActualPosition.ResponseLength);
				debugMessage("Received actual lens position value", _comSpeedStopwatch.Elapsed.Ticks);
				if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.PositionUpdate, ""));
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.GetLowerSoftwareLimit.ResponseLength &&
			   result.Substring(0, 3) == "CLA")
			{
				// Signed through the short cast, so the limit can be negative like its default of
				// -4095; the stored limits clamp later current and signal commands.
				currentLowerSoftwareLimit = (short)(receivedBytes[3] << 8 | receivedBytes[4]);
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.GetLowerSoftwareLimit.ResponseLength);
				debugMessage("Received lower current limit", -1);
				if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.Calibration, ""));
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.GetUpperSoftwareLimit.ResponseLength &&
				result.Substring(0, 3) == "CUA")
			{
				currentUpperSoftwareLimit = (short)(receivedBytes[3] << 8 | receivedBytes[4]);
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.GetUpperSoftwareLimit.ResponseLength);
				debugMessage("Received upper current limit", -1);
				if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.Calibration, ""));
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.GetMaxOutputCurrent.ResponseLength &&
				result.Substring(0, 3) == "CMA")
			{
				// Not cast to short, so maxCurrent is read as unsigned 0 to 65535; it is also
				// copied into firmwareManager.
				maxCurrent = (receivedBytes[3] << 8 | receivedBytes[4]);

				firmwareManager.FirmwareMaxCurrent = maxCurrent;

				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.GetMaxOutputCurrent.ResponseLength);
				debugMessage("Received max current limit", -1);
				if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.Calibration, ""));
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.GetDriftGain.ResponseLength &&
				result.Substring(0, 2) == "Or")
			{
				// The drift gain sits in bytes 2 and 3, one position earlier than in the
				// three-letter replies, and is read unsigned.
				currentDriftGain = receivedBytes[2] << 8 | receivedBytes[3];
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.GetDriftGain.ResponseLength);
				debugMessage("Received drift gain parameter", -1);
				if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.Calibration, ""));
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.SetDriftGain.ResponseLength &&
					result.Substring(0, 2) == "Ow")
			{
				// Reply to a drift gain write: the error byte is at 2, followed by the upper and
				// lower focal power limits. If the error byte now rules out focal power mode while
				// that mode is active, the error text is reported and Current mode is requested
				// instead of storing the limits.
				SetErrorByte(receivedBytes[2]);

				if (operationMode == OperationModes.FocalPower && !firmwareManager.IsOperationModeSupportedByFirmwareAndLens(OperationModes.FocalPower))
				{
					if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.FocalPowerLimitsError, firmwareManager.GetHardwareErrorString()));
					// A nested synchronous mode change made from inside reply handling;
					// zeroInitialization is off, so no values are reset.
					SendSetOperationModeCommand(OperationModes.Current, false);
				}
				else
				{
					debugMessage("Drift gain written. Diopter limits received", -1);
					upperFocalPowerLimit = (short)(receivedBytes[3] << 8 | receivedBytes[4]);
					lowerFocalPowerLimit = (short)(receivedBytes[5] << 8 | receivedBytes[6]);
					if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.FocalPowerLimits, ""));
				}
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.SetDriftGain.ResponseLength);
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.SetSinusoidalMode.ResponseLength &&
				result.Substring(0, 3) == "MSA")
			{
				// The Sinusoidal, Analog, Rectangular and Triangular confirmations set
				// sensorControlAvailable to false; the position-controlled confirmation leaves it
				// unchanged.
				operationMode = OperationModes.Sinusoidal;
				sensorControlAvailable = false;
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.SetSinusoidalMode.ResponseLength);
				debugMessage("Mode Sinusoidal Received", -1);
				if (Message != null & triggerEvent) Message(this, new LensDriverMessageEventArgs(EventType.OperationModeUpdate, ""));
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.SetCurrentMode.ResponseLength &&
				result.Substring(0, 3) == "MDA")
			{
				// Only the Current confirmation and an accepted FocalPower confirmation set
				// sensorControlAvailable to true.
				operationMode = OperationModes.Current;
				sensorControlAvailable = true;
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.SetCurrentMode.ResponseLength);
				debugMessage("Mode DC Received", -1);
				if (Message != null & triggerEvent) Message(this, new LensDriverMessageEventArgs(EventType.OperationModeUpdate, ""));
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.SetAnalogMode.ResponseLength &&
			 result.Substring(0, 3) == "MAA")
			{
				operationMode = OperationModes.Analog;
				sensorControlAvailable = false;
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.SetAnalogMode.ResponseLength);
				debugMessage("Analog Mode Received", -1);
				if (Message != null & triggerEvent) Message(this, new LensDriverMessageEventArgs(EventType.OperationModeUpdate, ""));
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.SetFocalPowerMode.ResponseLength &&
				result.Substring(0, 3) == "MCA")
			{
				// The error byte at 3 is applied first, so a lens or EEPROM problem reported in
				// this reply can reject focal power mode; operationMode then stays unchanged and
				// Current mode is requested.
				SetErrorByte(receivedBytes[3]);

				if (!firmwareManager.IsOperationModeSupportedByFirmwareAndLens(OperationModes.FocalPower))
				{
					if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.FocalPowerLimitsError, firmwareManager.GetHardwareErrorString()));
					SendSetOperationModeCommand(OperationModes.Current, false);
				}
				else
				{
					// The limits sit in bytes 4 to 7 here, one later than in the PT and Ow
					// replies, since the error byte follows a three-letter prefix.
					upperFocalPowerLimit = (short)(receivedBytes[4] << 8 | receivedBytes[5]);
					lowerFocalPowerLimit = (short)(receivedBytes[6] << 8 | receivedBytes[7]);
					operationMode = OperationModes.FocalPower;
					sensorControlAvailable = true;
					if (Message != null & triggerEvent) Message(this, new LensDriverMessageEventArgs(EventType.OperationModeUpdate, ""));
					debugMessage("Mode Focal Power Received", -1);
				}
				
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.SetFocalPowerMode.ResponseLength);
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.SetPositionControlledMode.ResponseLength &&
				result.Substring(0, 3) == "MHA")
			{
				// Upper limit in bytes 3 and 4, lower in 5 and 6, both signed 16-bit; the desired
				// position is fetched right after the mode is stored.
				upperPositionLimit = (short) (receivedBytes[3] << 8 | receivedBytes[4]);
				lowerPositionLimit = (short)(receivedBytes[5] << 8 | receivedBytes[6]);
				operationMode = OperationModes.PositionControlled;
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.SetPositionControlledMode.ResponseLength);
				debugMessage("Mode Position Controlled Received", -1);
				if (Message != null & triggerEvent) Message(this, new LensDriverMessageEventArgs(EventType.OperationModeUpdate, ""));
				SendGetDesiredLensPositionCommand();
			} 
		  else if (receivedBytes.Count >= FirmwareManager.CommandTypes.SetRectangularMode.ResponseLength &&
			  result.Substring(0, 3) == "MQA")
			{
				operationMode = OperationModes.Rectangular;
				sensorControlAvailable = false;
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.SetRectangularMode.ResponseLength);
				debugMessage("Mode Rectangular Received", -1);
				if (Message != null & triggerEvent) Message(this, new LensDriverMessageEventArgs(EventType.OperationModeUpdate, ""));
			}
			  else if (receivedBytes.Count >= FirmwareManager.CommandTypes.SetTriangularMode.ResponseLength &&
				result.Substring(0, 3) == "MTA")
			{
				operationMode = OperationModes.Triangular;
				sensorControlAvailable = false;
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.SetTriangularMode.ResponseLength);
				debugMessage("Mode Triangular Received", -1);
				if (Message != null & triggerEvent) Message(this, new LensDriverMessageEventArgs(EventType.OperationModeUpdate, ""));
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.GetTemperature.ResponseLength &&
				result.Substring(0, 2) == "TA")
			{
				// The error byte at 2 is applied first. The raw value in bytes 3 and 4 is
				// converted by firmwareManager; a raw 4095 marks the temperature as unavailable,
				// but it is still converted and stored.
				SetErrorByte(receivedBytes[2]);
				int binaryTemperature = receivedBytes[3] << 8 | receivedBytes[4];
				temperature = firmwareManager.ConvertBinaryToTemperature(binaryTemperature); 
				if (binaryTemperature == 4095)
				{
					firmwareManager.SetLensValueAvailableState(FirmwareManager.LensValues.Temperature, false);
				}
				else
					firmwareManager.SetLensValueAvailableState(FirmwareManager.LensValues.Temperature, true);
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.GetTemperature.ResponseLength);
				debugMessage("Temperature Received", -1);
				if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.TemperatureUpdate, ""));
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.SetTemperatureLimits.ResponseLength &&
				result.Substring(0, 2) == "PT")
			{
				// Same fallback as the drift gain write reply, with the error byte and limits at
				// the same byte positions.
				SetErrorByte(receivedBytes[2]);

				if (operationMode == OperationModes.FocalPower && !firmwareManager.IsOperationModeSupportedByFirmwareAndLens(OperationModes.FocalPower))
				{
					if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.FocalPowerLimitsError, firmwareManager.GetHardwareErrorString()));
					SendSetOperationModeCommand(OperationModes.Current, false);
				}
				else
				{
					upperFocalPowerLimit = (short)(receivedBytes[3] << 8 | receivedBytes[4]);
					lowerFocalPowerLimit = (short)(receivedBytes[5] << 8 | receivedBytes[6]);
			
					if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.FocalPowerLimits, ""));
					debugMessage("Diopter limits received", -1);
				}
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.SetTemperatureLimits.ResponseLength);
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.GetFocalPower.ResponseLength &&
						result.Substring(0, 2) == "PD")
			{
				focalPower = (short)(receivedBytes[2] << 8 | receivedBytes[3]);
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.GetFocalPower.ResponseLength);
				debugMessage("Focal power received", -1);
				if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.FocalPowerUpdate, ""));
			}
			else if (receivedBytes.Count >= FirmwareManager.CommandTypes.GetDesiredPosition.ResponseLength &&
						result.Substring(0, 2) == "PH")
			{
                desiredPosition = (short)(receivedBytes[2] << 8 | receivedBytes[3]);
				receivedBytes.RemoveRange(0, FirmwareManager.CommandTypes.GetDesiredPosition.ResponseLength);
				debugMessage("Desired Lens Position received", -1);
				if (Message != null) Message(this, new LensDriverMessageEventArgs(EventType.PositionUpdate, ""));
			}
			else
			{
				// Unrecognised bytes are dropped entirely, together with any later replies in the
				// same buffer.
				receivedBytes.Clear();
			}

			// The recursion depth equals the number of recognised replies packed in one buffer.
			if (receivedBytes.Count > 0)
			{
				ProcessCommand(receivedBytes, commandType, triggerEvent);
			}
		}

		// ***** RECEIVED DATA HANDLER ***** //
		private void ReceivedData(object sender, SerialDataReceivedEventArgs e)
		{
			// Set while a synchronous request waits, so that reply is left to WaitForAnswer.
			if (_dontRunHandler) return;
			System.Collections.ArrayList newReceivedByteList = new System.Collections.ArrayList();

			while (_comport.BytesToRead > 0)
			{
				byte[] responseSegment = new byte[_comport.BytesToRead];
				_comport.Read(responseSegment, 0, 1);
				newReceivedByteList.Add(responseSegment[0]);

				// Below 3 bytes the terminator test is skipped, so a lone CR LF stays in the list
				// and ends up in front of the next reply.
				if (newReceivedByteList.Count >= 3)
				{
					if ((byte)newReceivedByteList[newReceivedByteList.Count - 1] == 10 && (byte)newReceivedByteList[newReceivedByteList.Count - 2] == 13)
					{
						byte[] newReceivedCommand = new byte[1];
						try
						{
							newReceivedCommand = (byte[])newReceivedByteList.ToArray(typeof(byte));
						}
						catch (Exception exc)
						{
							MessageBox.Show("Couldn't Convert byte [] in readSerialPort()\n" + exc.Message);
						}
						// Each reply goes to ProcessCommand with the command its identifier names, or null.
						List<byte> reply = newReceivedCommand.ToList();
						ProcessCommand(reply, FirmwareManager.CommandTypes.FindCommandType(reply), true);

						newReceivedByteList.Clear();
					}

					if (newReceivedByteList.Count > 100)
					{
						return;
					}
				}
			}
		}

		/// <summary>
		/// Appends the 16-bit checksum of the whole command, low byte first, so a checksum of
		/// 0x1234 adds 0x34 and then 0x12.
		/// </summary>
		private byte[] AddCRC(byte[] command)
		{
			byte[] modifiedCommand = new byte[command.Length + 2];

			ushort crcValue = CRC16IBMCalculator.ComputeChecksum(command);

			Array.Copy(command, 0, modifiedCommand, 0, command.Length);
			modifiedCommand[modifiedCommand.Length - 2] = (byte)(crcValue & 0xff);
			modifiedCommand[modifiedCommand.Length - 1] = (byte)(crcValue >> 8);

			return modifiedCommand;
		}

		private void DisableReceivedEventHandler()
		{
		    // A plain flag write, not a lock; ReadReceivedData reads it on the port's event
		    // thread.
		    _dontRunHandler = true;
		}

		private void EnableReceivedEventHandler()
		{
		    _dontRunHandler = false;
		}

		/// <summary>
		/// Discards only while the port is open, so calling it before Open or after Close does
		/// nothing.
		/// </summary>
		public void FlushInBuffer()
		{
			if (_comport.IsOpen)
			{
				_comport.DiscardInBuffer();
			}
		}

		public void FlushOutBuffer()
		{
			if (_comport.IsOpen)
			{
				_comport.DiscardOutBuffer();
			}
		}

		/// <summary>
		/// Returns UTF-8 bytes; ASCII command identifiers map to one byte per character.
		/// </summary>
		private static byte[] StringToByteArray(String str)
		{
			System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
			return encoding.GetBytes(str);
		}

		/// <summary>
		/// Concatenation with a first, used to put the identifier ahead of the payload.
		/// </summary>
		private static Byte[] Combine(Byte[] a, Byte[] b)
		{
			Byte[] c = new Byte[a.Length + b.Length];
			Buffer.BlockCopy(a, 0, c, 0, a.Length);
			Buffer.BlockCopy(b, 0, c, a.Length, b.Length);
			return c;
		}

		// For debugging purpose
		private void debugMessage(string message, long responseTimeInTicks = -1)
		{
			if (DEBUG_MODE)
			{
				if (responseTimeInTicks != -1)
				{
					Console.WriteLine(message + " \t\t\t\t Response time: " + (responseTimeInTicks / 10).ToString().PadLeft(7, '0') + " us");
				}
				else
					Console.WriteLine(message);

				Console.WriteLine("-------------------------------------------------------------------------------------------------");
			}
		}
	}
}
