using System;
using System.Runtime.InteropServices;

namespace Prinetix.CameraLib
{
    /// <summary>
    /// This class defines a .Net class to access the function defined in the SBIG Universal Driver dynamic link library.  The class
    /// also defines constants used with the driver.  The class is set to compile
    /// using unsafe code to allow the readout function to take place without additional memory copies.
    /// </summary>
    public class SBIGUniversalDriver
    {
        //
        // CONSTANTS
        //
        public const ushort
            CS_PULSE_IN_ACTIVE = 0x8000,
            CS_WAITING_FOR_TRIGGER = 0x8000;

       	/// <summary>
       	/// These are ushort flag values for parameter fields, not C# booleans, so they can be
       	/// stored straight into structure members.
       	/// </summary>
       	public	const ushort
			FALSE	= 0,
			TRUE	= 1;

       	/// <summary>
       	/// Several flags share 0x8000 because each is read by a different command's field; only
       	/// combine flags meant for the same field.
       	/// </summary>
       	public	const ushort
			REGULATION_FROZEN_MASK  = 0x8000,
			END_SKIP_DELAY			= 0x8000,
			START_SKIP_VDD			= 0x8000,
			START_MOTOR_ALWAYS_ON	= 0x4000,
			ABORT_DONT_END			= 0x2000;

        /* Exposure control bit encoding */
        public const uint
                EXP_WAIT_FOR_TRIGGER_IN		= 0x80000000,
				EXP_SEND_TRIGGER_OUT		= 0x40000000,
				EXP_LIGHT_CLEAR				= 0x20000000,
				EXP_MS_EXPOSURE				= 0x10000000,
				EXP_FAST_READOUT			= 0x08000000,
				EXP_TIME_MASK				= 0x00FFFFFF;

        /* GET_CCD_INFO bit fields */
        public const ushort
				CB_CCD_TYPE_MASK			= 0x0001,  /* bit 0 */
				CB_CCD_TYPE_FULL_FRAME		= 0x0000,
				CB_CCD_TYPE_FRAME_TRANSFER	= 0x0001,

				CB_CCD_ESHUTTER_MASK		= 0x0002,  /* bit 1 */
				CB_CCD_ESHUTTER_NO			= 0x0000,
				CB_CCD_ESHUTTER_YES			= 0x0002,

				CB_CCD_EXT_TRACKER_MASK		= 0x0004,   /* bit 2 */
				CB_CCD_EXT_TRACKER_NO		= 0x0000,
				CB_CCD_EXT_TRACKER_YES		= 0x0004,

				CB_CCD_BTDI_MASK			= 0x0008,   /* bit 3 */
				CB_CCD_BTDI_NO				= 0x0000,
				CB_CCD_BTDI_YES				= 0x0008,

				CB_AO8_MASK					= 0x0010,   /* bit 4 */
				CB_AO8_NO					= 0x0000,
				CB_AO8_YES					= 0x0010,

				CB_FRAME_BUFFER_MASK		= 0x0020,   /* bit 5 */
				CB_FRAME_BUFFER_NO			= 0x0000,
				CB_FRAME_BUFFER_YES			= 0x0020;

        /* Minimum exposure time allowed for various cameras.  Used in MS_EXP() function */
        public const ushort
				MIN_ST7_EXPOSURE = 12,
				MIN_ST402_EXPOSURE = 4,
				MIN_ST3200_EXPOSURE = 9,
				MIN_ST8300_EXPOSURE = 9,
				MIN_STX_EXPOSURE = 12,
				MIN_STU_EXPOSURE = 1,
				MIN_STT_EXPOSURE = 12;

        /// <summary>
        /// Compared against the handle passed to the handle-based DriverCommand, which then fails
        /// with DRIVER_NOT_OPEN before any driver call.
        /// </summary>
        public const short INVALID_HANDLE_VALUE = -1;

        //
        // The pointer to structure is converted to an IntPtr to allow for compatibility with 32 and 64-bit systems.
        //
        [DllImport("SBIGUDrv.dll", EntryPoint = "SBIGUnivDrvCommand")]
        private static extern short SBIGUnivDrvCommand(short command, IntPtr Params, IntPtr Results);

        //
        // Class variables
        //
        private static CameraError _eLastError;
        /// <summary>
        /// Static state is shared by every caller and thread, so LastCommand, LastError and
        /// CommandResults describe whichever call ran last.
        /// </summary>
        private static CameraCommand _eLastCommand;
        /// <summary>
        /// Replaced on every DriverCommand call, and null when no results type was given; copy what
        /// you need before issuing another command.
        /// </summary>
        static public Object CommandResults { get; private set; }

        //
        // Class properties
        //
        public static CameraError LastError
        {
            get
            {
                return _eLastError;
            }
            internal set
            {
                _eLastError = value;
            }
        }

        /// <summary>
        /// Returns the last executed command without issuing new command to camera or driver. This is NOT a get SBIG command.
        /// </summary>
        public static CameraCommand LastCommand { get { return _eLastCommand; } }

        //
        // This is the driver handle function.  This function checks that a valid handle is provided and then
        // sets that handle as the driver handle being used.  It then calls the driver command
        // with this information.
        //
        public static CameraError DriverCommand(short Handle, CameraCommand command, Object Params, Type ResultsType)
        {
            // Recorded before the handle check so LastCommand names the caller's command even when
            // the call fails early.
            _eLastCommand = command;
            _eLastError = CameraError.NO_ERROR;

            if (Handle == SBIGUniversalDriver.INVALID_HANDLE_VALUE)
            {
                _eLastError = CameraError.DRIVER_NOT_OPEN;
                return _eLastError;
            }

            SetDriverHandleParams hParams = new SetDriverHandleParams();
            hParams.handle = Handle;

            // The handle must be selected first; if that fails the requested command is never
            // sent. This inner call briefly overwrites LastCommand and CommandResults.
            _eLastError = DriverCommand(CameraCommand.SET_DRIVER_HANDLE, hParams, null);
            if (_eLastError != CameraError.NO_ERROR)
            {
                return _eLastError;
            }

            _eLastError = DriverCommand(command, Params, ResultsType);
            return _eLastError;
        }

        /// <summary>
        /// Entry point into the Universal Driver functions.  Marshals the parameters and return results of the call.
        /// </summary>
        /// <param name="command">SBIG camera command to be issued.</param>
        /// <param name="Params">Parameter list that complies with the parameters required in the camera command.</param>
        /// <param name="ResultsType">Object return type from the Universal Driver function call.</param>
        /// <returns>CameraError code identifying the return status of calling the Universal Driver. The results of the call
        /// are placed in CommandResults.
        /// </returns>
        public static CameraError DriverCommand(CameraCommand command, Object Params = null, Type ResultsType = null)
        {
            _eLastCommand = command;
            _eLastError = CameraError.NO_ERROR;

            //
            // Create an Intptr to pointer structures to allow client code to run on 64-bit platform where Windows .NET would normally
            // leave the complied application set to 32-bit mode.
            //
            IntPtr ParamPtr;
            if (Params != null)
            {
                // Params must be a marshalable structure; Marshal.SizeOf throws for other objects,
                // and this runs outside the try.
                ParamPtr = Marshal.AllocHGlobal(Marshal.SizeOf(Params));
            }
            else
            {
                ParamPtr = IntPtr.Zero;
            }

            IntPtr ResultsPtr;
            if (ResultsType != null)
            {
                // ResultsType needs a parameterless constructor so a blank instance can size and
                // fill the native buffer.
                CommandResults = Activator.CreateInstance(ResultsType);
                ResultsPtr = Marshal.AllocHGlobal(Marshal.SizeOf(CommandResults));
            }
            else
            {
                CommandResults = null;
                ResultsPtr = IntPtr.Zero;
            }

            try
            {
                if (Params != null)
                {
                    Marshal.StructureToPtr(Params, ParamPtr, false);
                }

                if (ResultsType != null)
                {
                    // The blank results are copied in first so the driver never sees uninitialized
                    // memory.
                    Marshal.StructureToPtr(CommandResults, ResultsPtr, false);
                }

                // The driver's short return value is cast directly onto CameraError, so the enum
                // values must match the driver's codes.
                _eLastError = (CameraError)SBIGUnivDrvCommand((short)command, ParamPtr, ResultsPtr);

                if (ResultsType != null)
                {
                    // Read back even when the driver returns an error, so CommandResults can still
                    // hold partial or default data.
                    CommandResults = Marshal.PtrToStructure(ResultsPtr, ResultsType);
                }
            }
            catch
            {
                // Any marshaling exception is reported as OS_ERROR instead of thrown.
                _eLastError = CameraError.OS_ERROR;
            }
            finally
            {
                if (Params != null)
                {
                    // Frees are guarded by the same null checks as the allocations, so only
                    // buffers that were allocated get freed.
                    Marshal.FreeHGlobal(ParamPtr);
                }
                if (ResultsType != null)
                {
                    Marshal.FreeHGlobal(ResultsPtr);
                }
            }

            return _eLastError;
        }

        /// <summary>
        /// Issues the readout command with ReadoutLineParams to transfer pixel values directly from the camera. Since image buffer is accessed
        /// directly, it is recommended that DriverReadoutCommand be run directly to insure that
        /// memory management will not interfere with image buffer population. ImageBuffer should always be unsafe code.
        /// </summary>
        /// <param name="command">Must be Readout line command.</param>
        /// <param name="Params">Must be the correct structure to execute the read method.</param>
        /// <param name="pImageBuffer">Must be pointed to an unsafe ushort array.</param>
        /// <returns>CameraError code identifying the return status of calling the Universal Driver.</returns>
        public unsafe static CameraError DriverReadoutCommand(CameraCommand command, ReadoutLineParams Params, ushort* pImageBuffer)
        {
            IntPtr ParamPtr = new IntPtr();
            _eLastCommand = command;
            _eLastError = CameraError.NO_ERROR;

            try
            {
                // Allocated inside the try; if it throws, the finally frees a zero pointer, which
                // FreeHGlobal ignores.
                ParamPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ReadoutLineParams)));
                Marshal.StructureToPtr(Params, ParamPtr, false);

                UInt16[] safeImageBuffer;
                // The driver works in a pinned managed array that starts as a copy of the caller's
                // pixels (a subtract-line readout needs the dark already read), then pixels are
                // copied out, so pixelLength sizes both buffers.
                safeImageBuffer = new ushort[Params.pixelLength];
                for (int i = 0; i < Params.pixelLength; i++)
                    safeImageBuffer[i] = pImageBuffer[i];

                fixed (UInt16* ptr = safeImageBuffer)
                {
                    UInt16* safeImageBufferPtr = ptr;

                    _eLastError = (CameraError)SBIGUnivDrvCommand((short)command, ParamPtr, new IntPtr(safeImageBufferPtr));

                    // pImageBuffer must hold at least pixelLength ushorts; there is no bounds
                    // check here. For example, pixelLength 1024 writes 2048 bytes.
                    for (int i = 0; i < Params.pixelLength; i++)
                    {
                        pImageBuffer[i] = safeImageBuffer[i];
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(ParamPtr);
            }

            return _eLastError;
        }
    }
}
