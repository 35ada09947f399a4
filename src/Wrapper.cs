/*
 * Wraps the native GBFPA camera library for one spectral camera through a single class that holds
 * a control handle and a stream handle. Init connects control, starts streaming and configures
 * post-processing in that order, and Dispose releases them in reverse. PreCaptureFrames starts
 * native acquisition with a callback that copies each valid 16-bit frame into a managed buffer.
 * CaptureFrame then takes that frame through a two-event handshake with the callback and hands it
 * to the caller. A watchdog thread stops capture when frames stop arriving, and PostCaptureFrames
 * aborts acquisition. Frame size, frame rate, exposure, shutter, temperature and calibration
 * coefficients are read or set through the same control handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using NLog;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;
// ReSharper disable InconsistentNaming

namespace Jallavia.Hardware.InnoSpec {

    /// <summary>
    /// Owns the native control and stream handles of one camera and the state shared between the
    /// native image callback, the consumer thread that calls CaptureFrame and the watchdog thread.
    /// Handles are zero until Init succeeds, and Dispose sets them back to zero.
    /// </summary>
    public class Wrapper {

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// P/Invoke declarations for GBFPA.dll, all using the Cdecl calling convention. Functions
        /// returning teGBError report success as GBErr_OK. Functions returning IntPtr return a
        /// handle, which the callers in this class treat as failed when it is IntPtr.Zero.
        /// </summary>
        [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
        [SuppressMessage("ReSharper", "IdentifierTypo")]
        internal class NativeMethods {

            /// <summary>
            /// The private constructor keeps this holder of static externs from being instantiated.
            /// </summary>
            private NativeMethods() {
            }

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetDLLVersion(ref Int32 DLLVersion, ref Int32 StreamingVersion, ref Int32 ControlVersion, ref Int32 SpectraMathVersion);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern IntPtr GBInitializeStreaming();

            /// <summary>
            /// Returns the stream handle that every later streaming call takes. InitStreaming
            /// passes the control handle, Auto mode and a zero-initialised adapter struct by
            /// reference.
            /// </summary>
            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern IntPtr GBInitializeStreamingE(IntPtr CHnd, teGBStreamConModes StreamConMode, ref tstGBNetworkAdapter NetworkAdapter);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetCUDAAvailability(ref Boolean Available);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBCleanup(IntPtr SHnd);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBClearImageBuffer(IntPtr SHnd, ref Boolean Clear);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBDiscardIncompleteImages(IntPtr SHnd, ref Boolean Discard);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBAbortGetImages(IntPtr SHnd);
            
            /// <summary>
            /// Starts acquisition that reports each image through ImgCB. Native code keeps the
            /// delegate it is given, so the managed delegate must stay reachable for as long as
            /// acquisition runs.
            /// </summary>
            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetImages(IntPtr SHnd, UInt32 Count, UInt32 Delay, UInt32 Averaging, delImgCB ImgCB);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetImagesBuffered(IntPtr SHnd, UInt32 uiCount, delImgCB ImgCB);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern IntPtr GBGetImageSync(IntPtr SHnd);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBCaptureDark(IntPtr SHnd, IntPtr CHnd, UInt32 Averaging);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBCaptureDarkImt(IntPtr SHnd, IntPtr CHnd, UInt32 Averaging);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetDark(IntPtr SHnd, ref tstGBImageInfo Dark);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBCaptureWhite(IntPtr SHnd, IntPtr CHnd, UInt32 Averaging);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBCaptureWhiteImt(IntPtr SHnd, IntPtr CHnd, UInt32 Averaging);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetWhite(IntPtr SHnd, ref tstGBImageInfo White);
            
            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBMissingFromDW(IntPtr SHnd, UInt16 Threshold, String File, String Header);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBSetStandbyMode(IntPtr SHnd, ref teGBStandbyMode Mode);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetImagesTriggered(IntPtr SHnd, UInt32 uiCount, UInt32 uiDelay, UInt32 Averaging, delImgCB ImgCB);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBTrigger(IntPtr SHnd);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetPorts(ref UInt32 Ports);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern IntPtr GBConnectControl(Int32 Port);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern IntPtr GBConnectControlF(Int32 Port, String FSPath, String MPPath);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern IntPtr GBAutoConnectControl();
            
            /// <summary>
            /// Port is passed by reference. InitControl passes -1 and checks only the returned
            /// handle, not the port value written back.
            /// </summary>
            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern IntPtr GBAutoConnectControlF(ref Int32 Port, String FSPath, String MPPath);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBDisconnectControl(IntPtr CHnd);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetInfo(IntPtr CHnd, ref tstGBInfo Info);
            
            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetMinimum(IntPtr CHnd, teGBReg Reg, ref Int32 Min);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetMaximum(IntPtr CHnd, teGBReg Reg, ref Int32 Max);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetRegister(IntPtr CHnd, teGBReg Reg, ref Int32 Val);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBSetRegister(IntPtr CHnd, teGBReg Reg, Int32 Val);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetLimit(IntPtr CHnd, teGBLimits Limit, ref tstGBLimit Values);
            
            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBSetLimit(IntPtr CHnd, teGBLimits Limit, tstGBLimit Values);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBSetPostProcessing(IntPtr SHnd, IntPtr CHnd, tstGBPostProcessing PostProcessing);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetROI(IntPtr CHnd, ref UInt32 Left, ref UInt32 Top, ref UInt32 Width, ref UInt32 Height);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBSetROI(IntPtr CHnd, UInt32 Left, UInt32 Top, UInt32 Width, UInt32 Height);
            
            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBSetROIConstExposure(IntPtr CHnd, UInt32 Left, UInt32 Top, UInt32 Width, UInt32 Height);            

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBReset(IntPtr CHnd, UInt32 Timeout);

            /// <summary>
            /// The StringBuilder is the output buffer the native side writes the path into, so it
            /// must already have enough capacity.
            /// </summary>
            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetFSFilePath(IntPtr CHnd, StringBuilder FSPath);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetMPFilePath(IntPtr CHnd, StringBuilder MPPath);
            
            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetExposure(IntPtr CHnd, ref Double Exposure);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetExposureLimits(IntPtr CHnd, ref Double Min, ref Double Max);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBSetExposure(IntPtr CHnd, ref Double Exposure);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetDeadTime(IntPtr CHnd, ref Double Exposure);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetDeadTimeLimits(IntPtr CHnd, ref Double Min, ref Double Max);
            
            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBSetDeadTime(IntPtr CHnd, ref Double Exposure);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBSetEthernet(IntPtr CHnd, tstGBEConItem PC, tstGBEConItem Camera);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetEthernet(IntPtr CHnd, ref tstGBEConItem PC, ref tstGBEConItem Camera);
            
            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetStatus(IntPtr CHnd, ref tstGBStatus Status);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBWriteInfoRWs(IntPtr SHnd, IntPtr CHnd, tstGBInfo Info);
            
            /// <summary>
            /// Both user-memory calls marshal a managed UInt32 array as a pointer to its elements,
            /// so the array length must match what the native side reads or writes.
            /// </summary>
            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetUserMemory(IntPtr CHnd, UInt32[] UserMemory);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBSetUserMemory(IntPtr CHnd, UInt32[] UserMemory);
            
            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBResetToFactoryDefaults(IntPtr SHnd, IntPtr CHnd);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBGetNoReadyBuffers(IntPtr SHnd, ref UInt32 uiCount);
            
            /// <summary>
            /// Prohibit is marshalled as a 4-byte Win32 BOOL here but as a 1-byte value in
            /// GBProhibitPostProcessing, and each must match the native signature it declares.
            /// </summary>
            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBProhibitCUDA([MarshalAs(UnmanagedType.Bool)] Boolean Prohibit);

            [DllImport("GBFPA.dll", CallingConvention = CallingConvention.Cdecl)] 
            internal static extern teGBError GBProhibitPostProcessing(IntPtr SHnd, [MarshalAs(UnmanagedType.I1)] Boolean Prohibit);

        }

        /// <summary>
        /// Signature of the native per-image callback. The image info struct arrives by reference
        /// and is only valid for the duration of the call, so any pixel data must be copied out
        /// before returning.
        /// </summary>
        public delegate void delImgCB(ref tstGBImageInfo stII);

        /// <summary>
        /// Camera model codes. The hex values must match the native library, so entries must not be
        /// renumbered.
        /// </summary>
        public enum teGBCamType : int {
            GBCam_Unknown = 0x0000, 
            GBCam_Ap_MT9P031_Mono = 0x0101, 
            GBCam_Ap_MT9P031_Color = 0x0102, 
            GBCam_Ap_MT9M032_Mono = 0x0103, 
            GBCam_Ap_MT9M032_Color = 0x0104, 
            GBCam_Ch_320FPA17_C = 0x0201, 
            GBCam_Xe_XFPA_17_640_TE1 = 0x0211, 
            GBCam_Xe_XFPA_17_640_16_TE1 = 0x0212, 
            GBCam_Ch_320FPA22_K_TE1 = 0x0401, 
            GBCam_Ch_320FPA22_K_TE2 = 0x0402, 
            GBCam_Ch_320FPA17_K = 0x0403
        }

        public enum teGBData : int {
            R = 0, 
            A = 1, 
            T = 2
        }

        public enum teGBDerivaiton : int {
            None = 0, 
            Der_SG_1 = 1, 
            Der_SG_2 = 2, 
            Der_M_1 = 3, 
            Der_M_2 = 4
        }

        /// <summary>
        /// Native result codes. Every wrapper method compares against GBErr_OK only and otherwise
        /// puts the enum name into an exception or log message.
        /// </summary>
        [SuppressMessage("ReSharper", "IdentifierTypo")]
        public enum teGBError : int {
            GBErr_OK = 0x0000, 
            GBErr_Unknown = 0x0001, 
            GBErr_Fun = 0x0002, 
            GBErr_FunNA = 0x0003, 
            GBErr_FunParamNULL = 0x0004, 
            GBErr_FunBusy = 0x0005, 
            GBErr_FunTimeout = 0x0006, 
            GBErr_FunOutOfMemory = 0x0007, 
            GBErr_FunUserAborted = 0x0008, 
            GBErr_FileNA = 0x0009, 
            GBErr_ImgNA = 0x000A, 
            GBErr_ImgDarkNA = 0x000B, 
            GBErr_ImgWhiteNA = 0x000C, 
            GBErr_ImgSize = 0x000D, 
            GBErr_ImgSizeChanged = 0x000E, 
            GBErr_ImgCount = 0x000F, 
            GBErr_TrigNotActivated = 0x0010, 
            GBErr_DevHandleNA = 0x0011, 
            GBErr_DevType = 0x0012, 
            GBErr_DevNotConnected = 0x0013, 
            GBErr_DevNotInitialized = 0x0014, 
            GBErr_DevNotStreaming = 0x0015, 
            GBErr_PromNA = 0x0016, 
            GBErr_PromNotInitialized = 0x0017, 
            GBErr_PromPermission = 0x0018, 
            GBErr_PromWrite = 0x0019, 
            GBErr_PromCompare = 0x001A, 
            GBErr_PromLowerVersion = 0x001B, 
            GBErr_ComNA = 0x001C, 
            GBErr_ComClose = 0x001D, 
            GBErr_ComPropertiesGet = 0x001E, 
            GBErr_ComPropertiesSet = 0x001F, 
            GBErr_ComTimeoutsSet = 0x0020, 
            GBErr_SockDest = 0x0021, 
            GBErr_SockDestParamSet = 0x0022, 
            GBErr_SockDestTest = 0x0023, 
            GBErr_RegNA = 0x0024, 
            GBErr_RegNotInitialized = 0x0025, 
            GBErr_RegSend = 0x0026, 
            GBErr_RegWriteOnly = 0x0027, 
            GBErr_RegReadOnly = 0x0028, 
            GBErr_ValInvalid = 0x0029, 
            GBErr_ValNotEven = 0x002A, 
            GBErr_ValNotMultiple4 = 0x002B, 
            GBErr_ValNotMultiple8 = 0x002C, 
            GBErr_ValNotMultiple16 = 0x002D, 
            GBErr_PPNoBits = 0x002E, 
            GBErr_PPFunBitShift = 0x002F, 
            GBErr_PPFunMPCorrection = 0x0030, 
            GBErr_PPFunHistogram = 0x0031, 
            GBErr_PPFunDarkSubtraction = 0x0032, 
            GBErr_PPFunDataMode = 0x0033, 
            GBErr_PPFunRotation = 0x0034, 
            GBErr_PPFunSmileCorrection = 0x0035, 
            GBErr_PPFunSmoothing = 0x0036, 
            GBErr_PPFunDerivation = 0x0037, 
            GBErr_PPFunMinMaxNorm = 0x0038, 
            GBErr_PPFunByteArray = 0x0039, 
            GBErr_CudaDevices = 0x003A, 
            GBErr_CudaRuntime = 0x003B, 
            GBErr_CudaDriver = 0x003C, 
        }

        /// <summary>
        /// Selects which limit pair GBGetLimit and GBSetLimit read or write.
        /// </summary>
        public enum teGBLimits : int {
            Derivation = 0, 
            Absorbance = 1, 
            Transmission = 2
        }

        /// <summary>
        /// Register indices for GBGetRegister, GBGetMinimum, GBGetMaximum and GBSetRegister. This
        /// class uses ROITop, ROIHeight, ROIWidth and Shutter.
        /// </summary>
        [SuppressMessage("ReSharper", "InconsistentNaming"), SuppressMessage("ReSharper", "IdentifierTypo")]
        public enum teGBReg : int {
            ImageMode = 0, 
            TestImageHeight = 1, 
            TestImageWidth = 2, 
            TestImageBrightness = 3, 
            ROILeft = 4, 
            ROITop = 5, 
            ROIWidth = 6, 
            ROIHeight = 7, 
            Gain = 8, 
            LineExposure = 9, 
            FrameExposure = 10, 
            TriggerInMode = 11, 
            TriggerInTiming = 12, 
            TriggerInDelay = 13, 
            TriggerOutDelay = 14, 
            Shutter = 15, 
            FanATempOn = 16, 
            FanATempOff = 17, 
            FanBTempOn = 18, 
            FanBTempOff = 19, 
            PumpHumidityOn = 20, 
            PumpHumidityOff = 21, 
            SaveExtensionBoard = 22, 
            End = 23
        }

        /// <summary>
        /// Each factor's value equals the odd number in its name, from 5 to 65, and None is 0.
        /// </summary>
        public enum teGBSmoothing : int {
            None = 0, 
            Factor_05 = 5, 
            Factor_07 = 7, 
            Factor_09 = 9, 
            Factor_11 = 11, 
            Factor_13 = 13, 
            Factor_15 = 15, 
            Factor_17 = 17, 
            Factor_19 = 19, 
            Factor_21 = 21, 
            Factor_23 = 23, 
            Factor_25 = 25, 
            Factor_27 = 27, 
            Factor_29 = 29, 
            Factor_31 = 31, 
            Factor_33 = 33, 
            Factor_35 = 35, 
            Factor_37 = 37, 
            Factor_39 = 39, 
            Factor_41 = 41, 
            Factor_43 = 43, 
            Factor_45 = 45, 
            Factor_47 = 47, 
            Factor_49 = 49, 
            Factor_51 = 51, 
            Factor_53 = 53, 
            Factor_55 = 55, 
            Factor_57 = 57, 
            Factor_59 = 59, 
            Factor_61 = 61, 
            Factor_63 = 63, 
            Factor_65 = 65
        }

        /// <summary>
        /// Values go to GBSetStandbyMode by reference, so they must stay identical to the native
        /// constants.
        /// </summary>
        public enum teGBStandbyMode : int {
            Off = 0, 
            Medium = 100, 
            Maximum = 200
        }

        /// <summary>
        /// The connection mode for GBInitializeStreamingE. InitStreaming uses Auto.
        /// </summary>
        public enum teGBStreamConModes : int {
            Defaults = 0, 
            Struct = 1, 
            Auto = 2
        }

        /// <summary>
        /// Result codes the native side writes into tstGBPostProcessing.ErrorCode.
        /// </summary>
        public enum teSMError : int {
            SMErr_OK = 0x0000, 
            SMErr_Unknown = 0x0001, 
            SMErr_CalcNoBits = 0x0002, 
            SMErr_CalcRotation = 0x0003, 
            SMErr_CalcSGMatrix = 0x0004, 
            SMErr_CudaNA = 0x0005, 
            SMErr_CudaDevices = 0x0006, 
            SMErr_CudaDriver = 0x0007, 
            SMErr_CudaFunCopy = 0x0008, 
            SMErr_CudaFunDownload = 0x0009, 
            SMErr_CudaFunUpload = 0x000A, 
            SMErr_CudaRuntime = 0x000B, 
            SMErr_FileNA = 0x000C, 
            SMErr_ImgDarkComp = 0x000D, 
            SMErr_ImgDarkNA = 0x000E, 
            SMErr_ImgSizeMax = 0x000F, 
            SMErr_ImgWhiteComp = 0x0010, 
            SMErr_ImgWhiteNA = 0x0011, 
            SMErr_InfoMP = 0x0012, 
            SMErr_InfoSC = 0x0013, 
            SMErr_ParamBinCols = 0x0014, 
            SMErr_ParamBinRows = 0x0015, 
            SMErr_ParamCount = 0x0016, 
            SMErr_ParamDerivation = 0x0017, 
            SMErr_ParamDivider = 0x0018, 
            SMErr_ParamHandle = 0x0019, 
            SMErr_ParamHeight = 0x001A, 
            SMErr_ParamMinMax = 0x001B, 
            SMErr_ParamNoBinCols = 0x001C, 
            SMErr_ParamNoBinRows = 0x001D, 
            SMErr_ParamNoBits = 0x001E, 
            SMErr_ParamNoCols = 0x001F, 
            SMErr_ParamNoPixels = 0x0020, 
            SMErr_ParamNoPixelsPerColor = 0x0021, 
            SMErr_ParamNoRows = 0x0022, 
            SMErr_ParamNoShift = 0x0023, 
            SMErr_ParamPointer = 0x0024, 
            SMErr_ParamRGBCenter = 0x0025, 
            SMErr_ParamSize = 0x0026, 
            SMErr_ParamSmoothing = 0x0027, 
            SMErr_ParamWidth = 0x0028, 
        }

        /// <summary>
        /// Ethernet endpoint for GBSetEthernet and GBGetEthernet. The ByValArray sizes fix the
        /// inline byte counts of the MAC and IPv4 fields. The I1 flags are single bytes, so field
        /// order and these attributes decide where each native field lands.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi), SuppressMessage("ReSharper", "IdentifierTypo")]
        public struct tstGBEConItem {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public Byte[] MacAddress; // Ethernet MAC address of the device
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public Byte[] IpAddress; // Ethernet IP v4 address of the device
            public UInt16 UdpPort; // UDP port for streaming data
            [MarshalAs(UnmanagedType.I1)]
            public Boolean IsMacAddressValid; // Is the MAC address valid? Is it possible to use the MAC address?
            [MarshalAs(UnmanagedType.I1)]
            public Boolean IsIpAddressValid; // Is the IP v4 address valid? Is it possible to use the IP address?
            // ReSharper disable once IdentifierTypo
            [MarshalAs(UnmanagedType.I1)]
            public Boolean IsUdpPortValid; // Is the UDP port valid? Is it possible to use the UDP port for connection?
        }


        /// <summary>
        /// Per-image record the native side fills and passes to delImgCB. Sequential layout means
        /// field order and types must stay exactly as the native struct declares them, or every
        /// later field is read from the wrong offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi), SuppressMessage("ReSharper", "IdentifierTypo")]
        public struct tstGBImageInfo {
            public UInt32 ImageNr;
            public UInt32 ProcImages;
            public UInt16 Left;
            public UInt16 Top;
            public UInt16 Width;
            public UInt16 Height;
            public UInt16 Bits;
            public UInt32 Averaged;
            public UInt32 PixelCount;
            public UInt32 ImagesLost;
            public UInt32 ImagesIncomplete;
            public UInt32 ImagesUnclaimed; // not used any more
            public teGBError Error;
            public tstGBPostProcessing PostProcessing;
            /// <summary>
            /// Native pointers to the image buffers, owned by the native side. CaptureCallback
            /// reads only ImageData16, as Width times Height 16-bit pixels, and only when
            /// IsValidImageData16 is true.
            /// </summary>
            public IntPtr ImageDataOrig16;
            public IntPtr ImageData8;
            public IntPtr ImageData16;
            public IntPtr ImageDataF;
            public IntPtr Histogram;
            /// <summary>
            /// Validity flags for the buffer pointers above, each marshalled as one byte to match
            /// the native layout.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public Boolean IsValidImageDataOrig16;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean IsValidImageData8;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean IsValidImageData16;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean IsValidImageDataF;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean IsValidHistogram;
            /// <summary>
            /// Per-stage processing durations, ordered to match the native struct.
            /// </summary>
            public Double DurCudaMemHostToDevice;
            public Double DurBitShift;
            public Double DurMissingPixelCorr;
            public Double DurHistogram;
            public Double DurDefaultRotation;
            public Double DurDarkSubtraction;
            public Double DurDataMode;
            public Double DurSmileCorrection;
            public Double DurSmoothingBefore;
            public Double DurDerivation;
            public Double DurSmoothingAfter;
            public Double DurCreateByteArray;
            public Double DurMinMaxNormalization;
            public Double DurCudaMemDeviceToHost;
            public Int32 Gain;
            public Double Exposure;
        }

        /// <summary>
        /// Device information filled by GBGetInfo in InitControl. Each entry pairs a value with a
        /// Valid flag, and the sequence must stay in native order because the struct is marshalled
        /// as one sequential block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi), SuppressMessage("ReSharper", "IdentifierTypo")]
        public struct tstGBInfo {
            public tstGBInfoItemI Ver_FPGAb;
            public tstGBInfoItemI Ver_FPGAt;
            public tstGBInfoItemI Ver_Arm;
            public tstGBInfoItemI Ver_Pic;
            public tstGBInfoItemI Ver_Hdw;
            public tstGBInfoItemI Prom_Ava;
            public tstGBInfoItemI Prom_Src;
            public tstGBInfoItemI Prom_Ver;
            public tstGBInfoItemI Prom_UserS;
            public tstGBInfoItemI Dev_Type;
            public tstGBInfoItemI Dev_SerNo;
            public tstGBInfoItemI HdwV_FPA;
            public tstGBInfoItemI HdwV_PwrAd;
            public tstGBInfoItemI HdwV_Sup;
            public tstGBInfoItemI HdwV_FPGA;
            public tstGBInfoItemI HdwV_Com;
            public tstGBInfoItemI HdwV_TEC1;
            public tstGBInfoItemI HdwV_TEC2;
            public tstGBInfoItemI HdwV_ExBo;
            public tstGBInfoItemI Pix_FiCo;
            public tstGBInfoItemI Pix_RDir;
            public tstGBInfoItemI Pix_CtCo;
            public tstGBInfoItemI Pix_CtRo;
            public tstGBInfoItemI Img_DRot;
            /// <summary>
            /// Wavelength calibration terms I, C1, C2 and C3, returned unchanged by
            /// WavelengthCoefficients.
            /// </summary>
            public tstGBInfoItemF WL_I;
            public tstGBInfoItemF WL_C1;
            public tstGBInfoItemF WL_C2;
            public tstGBInfoItemF WL_C3;
            /// <summary>
            /// Smile-correction polynomial terms. PrepareSmileCorrection enables correction only
            /// when SC_I and SC_C1 are both valid and non-zero.
            /// </summary>
            public tstGBInfoItemF SC_I;
            public tstGBInfoItemF SC_C1;
            public tstGBInfoItemF SC_C2;
            public tstGBInfoItemF SC_C3;
            public tstGBInfoItemI NetD_IP;
            public tstGBInfoItemI NetD_Mac1;
            public tstGBInfoItemI NetD_Mac2;
            public tstGBInfoItemI NetD_UdpS;
            public tstGBInfoItemI NetD_UdpC;
            public tstGBInfoItemI NetS_IP;
            public tstGBInfoItemI NetS_Mac1;
            public tstGBInfoItemI NetS_Mac2;
            public tstGBInfoItemI NetS_UdpS;
            public tstGBInfoItemI NetS_UdpC;
            public tstGBInfoItemI ExBo_Ava;
            public tstGBInfoItemI ExBo_Ver;
            public tstGBInfoItemI ExBo_Date;
            public tstGBInfoItemI ExBo_Shut_Ava;
            public tstGBInfoItemI ExBo_FanA_Ava;
            public tstGBInfoItemI ExBo_FanB_Ava;
            public tstGBInfoItemI ExBo_Pump_Ava;
            public tstGBInfoItemI ExBo_FanA_Mode;
            public tstGBInfoItemI ExBo_FanB_Mode;
            public tstGBInfoItemI ExBo_Pump_Mode;
            public tstGBInfoItemI ExBo_FanA_SetB;
        }

        /// <summary>
        /// Float information item. The code in this class treats Valid == 0 as "no value" and any
        /// other value as usable.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi), SuppressMessage("ReSharper", "IdentifierTypo")]
        public struct tstGBInfoItemF {
            public Single Value;
            public Int32 Valid;
        }

        /// <summary>
        /// Integer counterpart of tstGBInfoItemF, with the same Valid convention.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi), SuppressMessage("ReSharper", "IdentifierTypo")]
        public struct tstGBInfoItemI {
            public Int32 Value;
            public Int32 Valid;
        }

        /// <summary>
        /// Min and max pair read and written through the limit calls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi), SuppressMessage("ReSharper", "IdentifierTypo")]
        public struct tstGBLimit {
            public Single Min;
            public Single Max;
        }

        /// <summary>
        /// Network adapter description for GBInitializeStreamingE. With CharSet.Ansi, ByValTStr
        /// embeds fixed character buffers of 260 and 132 bytes in the struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi), SuppressMessage("ReSharper", "IdentifierTypo")]
        public struct tstGBNetworkAdapter {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public String Name; // Network adapter name
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 132)]
            public String Description; // Description of the network adapter
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public Byte[] MacAddress; // MAC address of the network adapter
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public Byte[] IpAddress; // IP4V address of the network adapter
            [MarshalAs(UnmanagedType.I1)]
            public Boolean DHCPEnabled;
            public UInt16 UDPPort;
        }

        /// <summary>
        /// Post-processing settings passed by value to GBSetPostProcessing. SetPostProcessing sets
        /// only three fields, so every other stage stays at its zero or None default.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi), SuppressMessage("ReSharper", "IdentifierTypo")]
        public struct tstGBPostProcessing {
            [MarshalAs(UnmanagedType.I1)]
            public Boolean UseCudaIfAvailable;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean HasCudaBeenUsed;
            public Int16 PixelBitShift;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean MissingPixelCorrection;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean Histogram;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean DarkSubtraction;
            public UInt16 DarkSubtracitonOffset;
            public teGBData DataMode;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean SmileCorrection;
            public teGBSmoothing SmoothingBeforeDer;
            public teGBDerivaiton Derivation;
            public teGBSmoothing SmoothingDer;
            public teGBSmoothing SmoothingAfterDer;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean CreateByteArray;
            public Single ByteArrayMinimum;
            public Single ByteArrayMaximum;
            [MarshalAs(UnmanagedType.I1)]
            public Boolean MinMaxNormalization;
            public teSMError ErrorCode;
        }

        /// <summary>
        /// Status block from GBGetStatus. GetSensorTemperature reads only Temp_Sens.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi), SuppressMessage("ReSharper", "IdentifierTypo")]
        public struct tstGBStatus {
            public tstGBInfoItemI Temp_SysOK;
            public tstGBInfoItemF Temp_CldTr;
            public tstGBInfoItemF Temp_Sens;
            public tstGBInfoItemF Temp_Board;
            public tstGBInfoItemF Temp_Optics;
            public tstGBInfoItemF Hum_Cam;
        }
        
        /// <summary>
        /// Native handles. Control calls take _hndControl and streaming calls take _hndStream.
        /// </summary>
        private IntPtr _hndControl;
        private IntPtr _hndStream;
        /// <summary>
        /// Filled once in InitControl. If GBGetInfo fails it stays zeroed, which turns off smile
        /// correction and makes WavelengthCoefficients return zeros.
        /// </summary>
        private tstGBInfo _camInfo;

        private Int32 _frameHeight;
        private Int32 _frameWidth;
        /// <summary>
        /// Columns removed from the register-based frame width when smile correction is on. It is
        /// always a multiple of 4 and is 0 when correction is off.
        /// </summary>
        private Int32 _frameWidthScDelta;

        /// <summary>
        /// Requested time between frames in milliseconds, passed as the Delay argument of
        /// GBGetImages. It stays 0 until SetFrameRate is called.
        /// </summary>
        private UInt32 _desiredFrameTime;

        public Boolean IsShutterOpen { get; set; }

        /// <summary>
        /// Held in a readonly field so the delegate given to native code cannot be
        /// garbage-collected while acquisition still calls it.
        /// </summary>
        private readonly delImgCB _imgCallback;
        private readonly InnoSpecCamera _camera;

        /// <summary>
        /// Written by the native callback and read by CaptureFrame and the watchdog. The two
        /// AutoResetEvents pass one frame at a time from the callback to CaptureFrame.
        /// </summary>
        private UInt32 _capturedFrames;
        private UInt32 _frameNumber;
        private Byte[] _capturedData;
        private readonly AutoResetEvent _frameCapturedEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent _capturedDataStoredEvent = new AutoResetEvent(false);

        /// <summary>
        /// Only builds managed state: zeroed camera info, no requested frame time, cleared capture
        /// counters and the cached callback delegate. No native call happens until Init.
        /// </summary>
        internal Wrapper(InnoSpecCamera camera) {
            _camInfo = new tstGBInfo();
            _desiredFrameTime = 0;
            ResetCapture();
            _camera = camera;
            _imgCallback = CaptureCallback;
        }

        /// <summary>
        /// The try/finally makes the control disconnect run even when stream teardown throws. If
        /// both throw, the control exception replaces the streaming one.
        /// </summary>
        internal void Dispose() {
            try {
                DisposeStreaming();
            } finally {
                DisposeControl();
            }
        }

        /// <summary>
        /// Control must be connected first, because streaming takes the control handle.
        /// Post-processing comes last because it needs both handles and the camera info read during
        /// control setup. A null path turns missing-pixel correction off.
        /// </summary>
        internal void Init(String missingPixelsFilePath) {
            Logger.Debug("Connecting camera control..");
            InitControl(missingPixelsFilePath);
            Logger.Debug("Initializing streaming..");
            InitStreaming();
            Logger.Debug("Setting post processing..");
            SetPostProcessing(missingPixelsFilePath != null);
        }

        /// <summary>
        /// Throws when no control handle is returned. A failing GBGetInfo is only logged, leaving
        /// _camInfo zeroed for later callers.
        /// </summary>
        private void InitControl(String missingPixelsFilePath) {
            Int32 port = -1; // Autodetect serial port
            _hndControl = NativeMethods.GBAutoConnectControlF(ref port, "", missingPixelsFilePath);
            if (_hndControl == IntPtr.Zero) {
                throw new CameraException("Failed to connect to camera through autodetected serial port");
            }
            var error = NativeMethods.GBGetInfo(_hndControl, ref _camInfo);
            if (error != teGBError.GBErr_OK) {
                Logger.Error("Could not get camera info: " + error);
            }
        }

        private void InitStreaming() {
            var networkAdapter = new tstGBNetworkAdapter();
            // A zero IntPtr from the native call means streaming could not start, and Init stops
            // with an exception before post-processing is attempted.
            _hndStream = NativeMethods.GBInitializeStreamingE(_hndControl, teGBStreamConModes.Auto, ref networkAdapter);
            if (_hndStream == IntPtr.Zero) {
                throw new CameraException("Init streaming failed");
            }
        }

        /// <summary>
        /// Sends a post-processing block with CUDA allowed, missing-pixel correction as requested
        /// and smile correction as decided by PrepareSmileCorrection. It also sets
        /// _frameWidthScDelta as a side effect. Any error code other than OK throws.
        /// </summary>
        private void SetPostProcessing(Boolean useMissingPixelsCorrection) {
            Boolean smileCorrection = PrepareSmileCorrection();
            var pp = new tstGBPostProcessing {
                UseCudaIfAvailable = true,
                MissingPixelCorrection = useMissingPixelsCorrection,
                SmileCorrection = smileCorrection
            };
            var error = NativeMethods.GBSetPostProcessing(_hndStream, _hndControl, pp);
            if (error != teGBError.GBErr_OK) {
                throw new CameraException("Setting postprocessing failed");
            }
        }

        /// <summary>
        /// Decides whether smile correction is on from the calibration terms and computes the width
        /// reduction for the current ROI. If either register read fails, the delta is 0 but the
        /// method still returns true, so correction stays enabled.
        /// </summary>
        private Boolean PrepareSmileCorrection() {
            Int32 top = 0;
            Int32 height = 0;
            var error = teGBError.GBErr_OK;
            // Correction needs a valid, non-zero constant term and a valid, non-zero linear term.
            // C2 and C3 may be missing and are then taken as 0.
            var useSmileCorrection = _camInfo.SC_I.Valid != 0 && _camInfo.SC_I.Value != 0 && _camInfo.SC_C1.Valid != 0 && _camInfo.SC_C1.Value != 0;

            if (useSmileCorrection) {
                error = NativeMethods.GBGetRegister(_hndControl, teGBReg.ROITop, ref top);
                if (error == teGBError.GBErr_OK) {
                    error = NativeMethods.GBGetRegister(_hndControl, teGBReg.ROIHeight, ref height);
                }
            }

            if (useSmileCorrection && error == teGBError.GBErr_OK) {
                // The shift is evaluated at the top row and at the row just past the ROI, and the
                // larger value is kept. For example, with top 10 and height 200 this compares rows
                // 10 and 210.
                _frameWidthScDelta = Math.Max(CalculateScDeltaAtPosition(top), CalculateScDeltaAtPosition(top + height));
                return useSmileCorrection;
            }

            _frameWidthScDelta = 0;
            return useSmileCorrection;
        }

        /// <summary>
        /// Evaluates i + c1·v + c2·v² + c3·v³ at row v, rounds up to a whole column, then rounds up
        /// to the next multiple of 4. Invalid terms count as 0.
        /// </summary>
        private Int32 CalculateScDeltaAtPosition(Int32 vPos) {
            var i = _camInfo.SC_I.Valid == 0 ? 0 : _camInfo.SC_I.Value;
            var c1 = _camInfo.SC_C1.Valid == 0 ? 0 : _camInfo.SC_C1.Value;
            var c2 = _camInfo.SC_C2.Valid == 0 ? 0 : _camInfo.SC_C2.Value;
            var c3 = _camInfo.SC_C3.Valid == 0 ? 0 : _camInfo.SC_C3.Value;

            // The arithmetic is done in float because the coefficients are Single, and the result
            // is then rounded up with Ceiling. For example, 13.2 becomes 14.
            var delta = (Int32) Math.Ceiling(i + c1 * vPos + c2 * vPos * vPos + c3 * vPos * vPos * vPos);
            // Makes a non-multiple of 4 into one. With 14: 14 / 4 = 3, 3 × 4 + 4 = 16. A value
            // already divisible by 4, such as 16, is left unchanged.
            if (delta % 4 != 0) {
                delta = (delta / 4) * 4 + 4;
            }
            return delta;
        }

        /// <summary>
        /// Aborts any running acquisition before cleaning up the stream. The first failing step
        /// throws, so the later steps and the zeroing of the handle do not run.
        /// </summary>
        private void DisposeStreaming()  {
            var error = NativeMethods.GBAbortGetImages(_hndStream);
            if (error != teGBError.GBErr_OK) {
                throw new CameraException("Stop capture failed: " + error);
            }
            error = NativeMethods.GBCleanup(_hndStream);
            if (error != teGBError.GBErr_OK) {
                throw new CameraException("GBCleanup failed: " + error);
            }
            _hndStream = IntPtr.Zero;
        }

        /// <summary>
        /// The handle is set back to zero only after a successful disconnect.
        /// </summary>
        private void DisposeControl() {
            var error = NativeMethods.GBDisconnectControl(_hndControl);
            if (error != teGBError.GBErr_OK) {
                throw new CameraException("Disconnect Control failed: " + error);
            }
            _hndControl = IntPtr.Zero;
        }

        /// <summary>
        /// Frame period as exposure plus dead time in the units the native calls return, which
        /// SetExposureTime treats as milliseconds. A failed dead-time read is ignored and counts as
        /// 0. A failed exposure read makes the result 0.
        /// </summary>
        private Single GetCameraFrameTime() {
            var exposure = 0d;
            var deadTime = 0d;
            var error = NativeMethods.GBGetExposure(_hndControl, ref exposure);
            if (error == teGBError.GBErr_OK) {
                NativeMethods.GBGetDeadTime(_hndControl, ref deadTime);
            }
            // For example, 30 ms of exposure and 10 ms of dead time give 40.
            return error != teGBError.GBErr_OK ? 0 : (Single)(exposure + deadTime);
        }
        
        /// <summary>
        /// Converts the millisecond frame period to frames per second: 40 ms gives 1000 / 40 = 25.
        /// A period of 0 or less, including a failed read, is replaced by 1 ms, which gives 1000.
        /// </summary>
        internal Single GetCameraFrameRate() {
            var frameTime = GetCameraFrameTime();
            if (frameTime <= 0) {
                frameTime = 1;
            }
            return 1000 / frameTime;
        }

        /// <summary>
        /// The effective rate is the lower of the requested rate and the camera's own rate. With
        /// _desiredFrameTime 33 and a camera rate of 25, the result is min(30.3, 25) = 25. While
        /// _desiredFrameTime is 0, the float division gives positive infinity, so the camera rate
        /// wins.
        /// </summary>
        internal Single GetFrameRate() {
            return Math.Min(1000 / (Single)_desiredFrameTime, GetCameraFrameRate());
        }

        /// <summary>
        /// Stores the frame period in whole milliseconds, cut toward zero: 30 frames/s gives 33.3,
        /// stored as 33. A rate of 0 or less stores 1 ms. A rate above 1000 gives a value below 1,
        /// which is stored as 0.
        /// </summary>
        internal void SetFrameRate(Single frameRate) {
            _desiredFrameTime = (UInt32)(frameRate > 0 ? 1000 / frameRate : 1);
        }

        /// <summary>
        /// Returns the exposure the camera reports, narrowed from Double to Single. It throws
        /// instead of returning a default when the read fails.
        /// </summary>
        internal Single GetExposureTime() {
            var exposure = 0d;
            var error = NativeMethods.GBGetExposure(_hndControl, ref exposure);
            if (error != teGBError.GBErr_OK) {
                throw new CameraException("Could not get exposure time" + error);
            }
            return (Single)exposure;
        }

        /// <summary>
        /// The value is passed by reference, as the native signature requires. This call does not
        /// check the result against GBGetExposureLimits.
        /// </summary>
        internal void SetExposureTime(Double exposureMilliSeconds) {
            var error = NativeMethods.GBSetExposure(_hndControl, ref exposureMilliSeconds);
            if (error != teGBError.GBErr_OK) {
                throw new CameraException("Could not set exposure time" + error);
            }
        }

        /// <summary>
        /// Writes value 4 to the Shutter register before writing 3. IsShutterOpen changes only
        /// after both writes succeed, so a failure leaves the flag as it was.
        /// </summary>
        internal void CloseShutter() {
            var error = NativeMethods.GBSetRegister(_hndControl, teGBReg.Shutter, 4); // Disable Shutter forced State
            if (error != teGBError.GBErr_OK) {
                throw new CameraException("Could not disable shutter forced state" + error);
            }
            error = NativeMethods.GBSetRegister(_hndControl, teGBReg.Shutter, 3);
            if (error != teGBError.GBErr_OK) {
                throw new CameraException("Could not close shutter" + error);
            }
            IsShutterOpen = false;
        }

        /// <summary>
        /// Same two-step sequence as CloseShutter, but the second write is 2. The flag is set only
        /// after both writes succeed.
        /// </summary>
        internal void OpenShutter() {
            var error = NativeMethods.GBSetRegister(_hndControl, teGBReg.Shutter, 4); // Disable Shutter forced State
            if (error != teGBError.GBErr_OK) {
                throw new CameraException("Could not disable shutter forced state" + error);
            }
            error = NativeMethods.GBSetRegister(_hndControl, teGBReg.Shutter, 2);
            if (error != teGBError.GBErr_OK) {
                throw new CameraException("Could not open shutter" + error);
            }
            IsShutterOpen = true;
        }

        /// <summary>
        /// Reads the sensor temperature from the status block and adds 273.15 to convert it from
        /// Celsius to Kelvin: 20 °C becomes 293.15. A failed status read throws a plain Exception.
        /// </summary>
        public Single GetSensorTemperature() {
            var status = new tstGBStatus();
            if (NativeMethods.GBGetStatus(_hndControl, ref status) != teGBError.GBErr_OK) {
                throw new Exception("Cannot get camera temperature");
            }
            // Temperature is in Celsius
            return status.Temp_Sens.Value + 273.15f;
        }

        /// <summary>
        /// Uses the height of the last received frame when there is one. Before that it reads the
        /// ROIHeight register each time, and returns 0 if the read fails.
        /// </summary>
        internal Int32 FrameHeight {
            get {
                if (_frameHeight > 0) {
                    return _frameHeight;
                }
                var frameHeight = 0;
                if (NativeMethods.GBGetRegister(_hndControl, teGBReg.ROIHeight, ref frameHeight) != teGBError.GBErr_OK) {
                    return 0;
                }
                return frameHeight;
            }
        }

        /// <summary>
        /// Uses the width of the last received frame as it is. Otherwise it reads ROIWidth and
        /// subtracts the smile-correction delta, and returns 0 if the read fails.
        /// </summary>
        internal Int32 FrameWidth {
            get {
                if (_frameWidth > 0) {
                    return _frameWidth;
                }
                var frameWidth = 0;
                if (NativeMethods.GBGetRegister(_hndControl, teGBReg.ROIWidth, ref frameWidth) != teGBError.GBErr_OK) {
                    return 0;
                }
                // For example, an ROI width of 640 with a delta of 16 gives 624.
                return frameWidth- _frameWidthScDelta;
            }
        }
        
        /// <summary>
        /// Clearing the cached size makes FrameWidth and FrameHeight fall back to the registers
        /// until the first frame of the next capture arrives.
        /// </summary>
        private void ResetCapture() {
            _frameWidth = 0;
            _frameHeight = 0;
            _capturedFrames = 0;
            _frameNumber = 0;
        }

        /// <summary>
        /// Watchdog that runs on its own thread for one capture. It polls every 100 ms and asks the
        /// camera to stop when _capturedFrames has not changed for frameTimeOut milliseconds.
        /// </summary>
        private void CaptureTimeoutLoop() {
            const Double timeOutInMs = 1E5;
            const Int32 pollingIntervalInMs = 100;

            var frames =  _capturedFrames;
            // The timeout is taken once when the loop starts: 100 frame periods, 4,000 ms at 25
            // frames/s. Frame-rate changes made during a capture do not affect it.
            var frameTimeOut = Math.Ceiling(timeOutInMs / GetFrameRate());
            var now = DateTime.Now;

            // The loop ends as soon as the camera reports that it is no longer capturing, whether
            // capture was stopped here or elsewhere.
            while (_camera.IsCapturing()) {
                // Every new frame restarts the timer, so only a gap without frames longer than the
                // timeout stops the capture.
                if (frames == _capturedFrames) {
                    if (DateTime.Now.Subtract(now).TotalMilliseconds >= frameTimeOut) {
                        _camera.StopCapture();
                        return;
                    }
                } else {
                    frames = _capturedFrames;
                    now = DateTime.Now;
                }
                Thread.Sleep(pollingIntervalInMs);
            }
        }

        /// <summary>
        /// Clears the per-capture counters and the cached frame size, then starts native
        /// acquisition with the callback. The watchdog thread starts only after the native call has
        /// returned OK.
        /// </summary>
        public void PreCaptureFrames() {
            ResetCapture();
            // Count 0, delay _desiredFrameTime and averaging 1. The capture is ended by
            // GBAbortGetImages in PostCaptureFrames or in DisposeStreaming.
            var error = NativeMethods.GBGetImages(_hndStream, 0, _desiredFrameTime, 1, _imgCallback);
            if (error != teGBError.GBErr_OK) {
                throw new CameraException("PreCaptureFrames failed: " + error);
            }
            new Thread(CaptureTimeoutLoop).Start();
        }

        /// <summary>
        /// Timestamp of the latest callback, taken before the error and validity checks, so a
        /// rejected frame also updates it.
        /// </summary>
        private Int64 _captureTime;
        /// <summary>
        /// Runs for each image the native side reports. Frames with an error or without 16-bit data
        /// are dropped. An accepted frame is copied into a new managed array before the pointer can
        /// become invalid, then published to CaptureFrame. The callback then blocks for up to 5 s
        /// until CaptureFrame has taken the buffer, which holds back the native side until the
        /// consumer keeps up.
        /// </summary>
        private void CaptureCallback(ref tstGBImageInfo stIi) {
            
            _captureTime = PrecisionTime.UtcTicks;

            if (stIi.Error != teGBError.GBErr_OK) {
                return;
            }
            if (!stIi.IsValidImageData16) {
                return;
            }
            // The counter moves only for accepted frames, and it is the value the watchdog
            // compares.
            _capturedFrames++;
            _frameWidth = stIi.Width;
            _frameHeight = stIi.Height;
            // Two bytes per 16-bit pixel: a 640 × 512 frame needs 655,360 bytes.
            var buffer = new Byte[2 * _frameWidth * _frameHeight];
            Marshal.Copy(stIi.ImageData16, buffer, 0, buffer.Length);
            _capturedData = buffer;
            _frameNumber = stIi.ImageNr;
            _frameCapturedEvent.Set();
            // The wait's result is not checked, so after 5 s without a consumer the callback
            // returns and the next frame overwrites _capturedData.
            _capturedDataStoredEvent.WaitOne(TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Waits up to 5 s for the callback to publish a frame, takes the buffer, releases the
        /// callback, then passes the data, timestamp and native image number to the caller. The
        /// wait's result is not checked, so after a timeout the last stored buffer is passed on.
        /// </summary>
        public void CaptureFrame(OnFrameCallback callback) {
            _frameCapturedEvent.WaitOne(TimeSpan.FromSeconds(5));
            var buffer = _capturedData;
            // Signals the callback only after the buffer reference has been copied to a local, so
            // a following frame cannot replace it before it is handed on.
            _capturedDataStoredEvent.Set();
            callback.OnFrame(new DataBuffer(ref buffer), _captureTime, _frameNumber, 0, 0);
        }

        /// <summary>
        /// Stops native acquisition. This does not change the watchdog directly; that thread exits
        /// once the camera reports it is no longer capturing.
        /// </summary>
        public void PostCaptureFrames() {
            var error = NativeMethods.GBAbortGetImages(_hndStream);
            if (error != teGBError.GBErr_OK) {
                throw new CameraException("PostCaptureFrames failed: " + error);
            }
        }

        /// <summary>
        /// Returns the calibration terms in the order I, C1, C2, C3 as a new list on every call.
        /// The Valid flags are not consulted, so zeroed camera info gives four zeros.
        /// </summary>
        internal List<Single> WavelengthCoefficients {
            get {
                return new List<Single> { _camInfo.WL_I.Value, _camInfo.WL_C1.Value, _camInfo.WL_C2.Value, _camInfo.WL_C3.Value };
            }
        }
    }
}
