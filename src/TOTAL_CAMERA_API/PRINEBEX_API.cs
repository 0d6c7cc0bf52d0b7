/*
 * Declares P/Invoke bindings to two native x64 libraries, one for camera devices and one for LSC
 * table calculation, plus helpers that marshal work onto a WPF Dispatcher and decode
 * zero-terminated byte buffers. Most device calls take a device ID and return a uint status code.
 * Frames, flash pieces and LSC buffers cross the boundary as raw IntPtr values, so the caller
 * allocates and sizes them. GetFrameBuff hands out a native frame pointer and FreeFrameBuff takes
 * one back.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;

namespace TOTAL_CAMERA_API
{
    public static class Speedy
    {
        /// <summary>
        /// Dispatcher.Invoke blocks the caller until the action has run on the dispatcher's thread,
        /// and Send is the highest priority. When called from that thread itself, the action runs
        /// at once instead of being queued.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Delegate_UI_Thread_Updates(Dispatcher Dispatcher, Action action)
        {
            Dispatcher.Invoke(DispatcherPriority.Send, action);
        }
        /// <summary>
        /// BeginInvoke queues the action and returns at once. An exception thrown by the action
        /// surfaces on the dispatcher thread, not in this caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Delegate_UI_Thread_async_Updates(Dispatcher Dispatcher, DispatcherPriority Priority, Action action)
        {
            Dispatcher.BeginInvoke(Priority, action);
        }

        /// <summary>
        /// Decodes only up to the first zero byte, so the bytes 65, 66, 0, 67 give "AB".
        /// Encoding.ASCII turns bytes above 127 into '?', and a null buffer throws from
        /// Array.IndexOf.
        /// </summary>
        public static string GetString(byte[] buffer)
        {
            int nullIndex = Array.IndexOf(buffer, (byte)0);
            // With no zero byte in the buffer, the whole buffer is decoded.
            if (nullIndex < 0)
                nullIndex = buffer.Length;

            return Encoding.ASCII.GetString(buffer, 0, nullIndex);
        }
    }

    /// <summary>
    /// Every binding uses the Cdecl convention and loads the DLL from the same relative path under
    /// the x64 folder.
    /// </summary>
    public class PRINEBEX_CAMERA_API
    {
        /// <summary>
        /// Because pDeviceNum is passed by ref, the caller must initialise it, and the native side
        /// writes the device count into it.
        /// </summary>
        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_Init(uint uLayerType, ref uint pDeviceNum);


        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_UnInit();

        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_Reset(uint uDeviceID);

        /// <summary>
        /// CharSet.Ansi governs how string fields inside the struct passed by ref are marshaled.
        /// </summary>
        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern uint Nori_Xvision_GetVersion(uint uDeviceID, ref VERSION_INFO pVersion);
        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern uint Nori_Xvision_GetDeviceInfo(uint uDeviceID, ref DEVICE_INFO pDeviceInfo);

        /// <summary>
        /// Writes a count through pNum, while GetDeviceVideoInfo below reads one entry at a given
        /// index.
        /// </summary>
        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_GetDeviceVideoInfoSize(uint uDeviceID, ref uint pNum);

        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_GetDeviceVideoInfo(uint uDeviceID, uint uVideoInfoIndex, ref VIDEO_INFO pVideoInfo);


        /// <summary>
        /// VIDEO_INFO is passed by value here, unlike the by-ref getters.
        /// </summary>
        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_DeviceVideoInit(uint uDeviceID, VIDEO_INFO User);

        /// <summary>
        /// The PCall_Back_Frame delegate is marshaled to a function pointer. The caller must keep a
        /// managed reference to it for as long as native code may call it, or the GC can collect
        /// it.
        /// </summary>
        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_VideoCallBack(uint uDeviceID, PCall_Back_Frame pexe, IntPtr pUser);

        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_DeviceVideoUnInit(uint uDeviceID);

        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_VideoStart(uint uDeviceID);

        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_VideoStop(uint uDeviceID);

        /// <summary>
        /// pFrame receives native memory that FreeFrameBuff accepts back.
        /// </summary>
        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_GetFrameBuff(uint uDeviceID, out IntPtr pFrame, uint uMsec);

        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_FreeFrameBuff(uint uDeviceID, IntPtr pFrame);

        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_GetVideoType(uint uDeviceID, ref E_VIDEO_TYPE pType);
        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_SetVideoType(uint uDeviceID, E_VIDEO_TYPE Type);

        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_SetSingleAutoExposure(uint uDeviceID);

        /// <summary>
        /// Seven values come back through ref parameters, so each one must be initialised before
        /// the call.
        /// </summary>
        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_GetCameraTerminalControl(uint uDeviceID, tagCameraControlProperty VideoProcAmp, ref int val, ref int flags, ref int step, ref int min, ref int max, ref int def, ref int pCapsFlags);

        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_SetCameraTerminalControl(uint uDeviceID, tagCameraControlProperty VideoProcAmp, int val, int flags);

        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_GetSingleAutoExposure(uint uDeviceID, ref uint pValue);

        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_GetSensorShutter(uint uDeviceID, ref uint pValue);
        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_SetSensorShutter(uint uDeviceID, uint pValue);

        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_GetSensorRawInfo(uint uDeviceID, ref SENSOR_RAW_INFO pRawInfo);

        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_GetSensorBlackLevel(uint uDeviceID, ref uint pValue);

        /// <summary>
        /// pbuff is a caller-owned buffer, and its required size is not declared in this signature.
        /// </summary>
        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_Flash_Read_Api(uint uDeviceID, uint iPieceIndex, IntPtr pbuff);
        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_Flash_Write_Api(uint uDeviceID, uint iPieceIndex, IntPtr pbuff);

        /// <summary>
        /// Sensor registers use a 16-bit address and a 16-bit value. The ISP calls below use a
        /// 16-bit address with a byte value, or 32-bit address and value for the 32-bit variants.
        /// </summary>
        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_Read_Sensor_Register(uint uDeviceID, ushort uAddr, ref ushort pbval);
        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_Write_Sensor_Register(uint uDeviceID, ushort uAddr, ushort pbval);

        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_Read_ISP_Register(uint uDeviceID, ushort uAddr, ref Byte pbval);
        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_Write_ISP_Register(uint uDeviceID, ushort uAddr, Byte pbval);

        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_Read_ISP_Register32(uint uDeviceID, uint uAddr, ref UInt32 pbval);
        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_Write_ISP_Register32(uint uDeviceID, uint uAddr, UInt32 pbval);

        /// <summary>
        /// pf_Schedule is passed by ref, so the native code can write a float back into the
        /// caller's variable.
        /// </summary>
        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Nori_Xvision_FirmWareUpdate(uint uDeviceID, IntPtr pbyFW, uint uSize, ref float pf_Schedule);


        /// <summary>
        /// Returns no status. out_bgr must hold width × height × 3 bytes for 24-bit BGR, for
        /// example 921,600 bytes for 640 × 480.
        /// </summary>
        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Nori_Xvision_RawToBGR24(IntPtr raw, uint width, uint height, IntPtr out_bgr, SENSOR_RAW_INFO RawInfo, uint black_level);

        /// <summary>
        /// Takes int dimensions, unlike the uint ones above. Packed YUYV input uses 2 bytes per
        /// pixel, so a 640 × 480 frame is 614,400 bytes in and 921,600 bytes out.
        /// </summary>
        [DllImport(@"lib/Nori_Xvision/x64/Nori_Xvision_API_x64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Nori_Xvision_YuyvToBGR24(IntPtr yuyv, IntPtr out_bgr, int width, int height);
    }

    /// <summary>
    /// CharSet.Auto marshals the string parameters of these bindings as UTF-16 on Windows.
    /// </summary>
    public class PRINEBEX_CAMERA_LSC_API
    {
        /// <summary>
        /// The C# optional-parameter defaults are compiled into each call site, so changing them
        /// here only affects callers that are recompiled.
        /// </summary>
        [DllImport(@"lib/LSC_060/x64/PRINEBEX_CAMERA_LSC_API_060_X64.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PRINEBEX_Camera_LSC_Init(uint u32_Raw_Wide, uint u32_Raw_High, uint u32_Raw_R_OB, uint u32_Raw_Gr_OB, uint u32_Raw_Gb_OB, uint u32_Raw_B_OB, byte u8_ISP_Color_Seq , uint u32_RGain_step_Arg, uint u32_GrGain_step_Arg, uint u32_GbGain_step_Arg, uint u32_BGain_step_Arg, E_SENSOR_DEPTH rawbit, double HCOSVAL0_Arg = 1, double RGain0_Arg = 1, double GGain0_Arg = 1, double BGain0_Arg = 1, uint u32_Lens_Metrix_V_Size_Arg = 24, uint u32_Lens_Metrix_H_Size_Arg = 32);
        /// <summary>
        /// The U8 and U16 setters take the same IntPtr, and the element width the native side reads
        /// is implied by which one is called.
        /// </summary>
        [DllImport(@"lib/LSC_060/x64/PRINEBEX_CAMERA_LSC_API_060_X64.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PRINEBEX_Camera_LSC_Set_RawData_U8(IntPtr p_Raw);

        [DllImport(@"lib/LSC_060/x64/PRINEBEX_CAMERA_LSC_API_060_X64.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PRINEBEX_Camera_LSC_Set_RawData_U16(IntPtr p_Raw);

        [DllImport(@"lib/LSC_060/x64/PRINEBEX_CAMERA_LSC_API_060_X64.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PRINEBEX_Camera_LSC_Set_RawData_PATH(string path);


        /// <summary>
        /// Takes its own width, height and depth rather than the values given to Init.
        /// </summary>
        [DllImport(@"lib/LSC_060/x64/PRINEBEX_CAMERA_LSC_API_060_X64.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint PRINEBEX_Camera_LSC_Get_Yval(IntPtr p_Raw, uint Wide, uint High, E_SENSOR_DEPTH raw_depth);

        /// <summary>
        /// Four caller-allocated IntPtr buffers, one for each channel name, are passed in, and the
        /// result is returned as an int.
        /// </summary>
        [DllImport(@"lib/LSC_060/x64/PRINEBEX_CAMERA_LSC_API_060_X64.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PRINEBEX_Camera_LSC_Calculate(IntPtr pfRbuff, IntPtr pfGrbuff, IntPtr pfGbbuff, IntPtr pfBbuff);


        /// <summary>
        /// Takes the four channel table pointers together with an output directory string.
        /// </summary>
        [DllImport(@"lib/LSC_060/x64/PRINEBEX_CAMERA_LSC_API_060_X64.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PRINEBEX_Camera_LSC_Export_Table(IntPtr R_Lens_Table, IntPtr GR_Lens_Table, IntPtr GB_Lens_Table, IntPtr B_Lens_Table,string out_dir);
     
        [DllImport(@"lib/LSC_060/x64/PRINEBEX_CAMERA_LSC_API_060_X64.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PRINEBEX_Camera_LSC_UnInit();
       
    }

}
