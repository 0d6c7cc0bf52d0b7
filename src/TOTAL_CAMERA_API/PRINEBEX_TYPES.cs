using System;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace TOTAL_CAMERA_API
{
    // The types that the driver imports in PRINEBEX_API.cs hand over, laid out as the SDK's
    // Windows x64 interface lays them out: sequential, default packing, ASCII text fields of 260
    // bytes ending in zero.

    /// <summary>
    /// 视频帧回调. The driver calls it on its own thread.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate uint PCall_Back_Frame(uint Media_Type, IntPtr pdata, int size, int width, int height, IntPtr arg);

    [StructLayout(LayoutKind.Sequential)]
    public struct VIDEO_INFO
    {
        public uint u_Format;                               //VIDEO_MEDIA_TYPE (FourCC)
        public uint u_Width;
        public uint u_Height;
        public float f_Fps;
    }

    /// <summary>
    /// The frame format inside FRAME_BUFFER_OUT: f_Fps comes first, unlike VIDEO_INFO.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PIX_FORMAT
    {
        public float f_Fps;
        public uint u_Format;
        public uint u_Width;
        public uint u_Height;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FRAME_BUFFER_OUT
    {
        public IntPtr pBufAddr;                             //帧数据地址
        public uint u_FrameLen;                             //帧长度
        public ulong u_FrameNum;                            //帧号
        public FILETIME Frame_Time;
        public PIX_FORMAT PixFormat;
        public uint capacity;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct VERSION_INFO
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public byte[] SDKVersion;
        /// <summary>
        /// "Gen56" or "Gen60".
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public byte[] DeviceType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public byte[] ISPVersion;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public byte[] FPGAVersion;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DEVICE_INFO
    {
        public ushort idVendor;
        public ushort idProduct;
        public ushort bcdDevice;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public byte[] iManufacturer;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public byte[] iProduct;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public byte[] iSerialNumber;
        /// <summary>
        /// 0x0201 for USB 2.01, 0x0320 for USB 3.2.
        /// </summary>
        public uint bcdUSB;
        public ushort portNum;
        public ushort DevNum;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public byte[] hubName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public byte[] PDO;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public byte[] deviceID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public byte[] friendlyName;
        public ushort Reserved;
    }

    public enum E_SENSOR_DEPTH
    {
        BAYER_8bit = 0,
        BAYER_10bit = 1,
        BAYER_12bit = 2,
        BAYER_14bit = 3,
        BAYER_16bit = 4,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SENSOR_RAW_INFO
    {
        public E_SENSOR_DEPTH raw_depth;
        public uint raw_color_coding;                       //Bayer 排列
    }

    public enum E_VIDEO_TYPE
    {
        RBG_TYPE = 0,
        RAW_TYPE = 2,
    }

    /// <summary>
    /// DirectShow 的 CameraControlProperty.
    /// </summary>
    public enum tagCameraControlProperty
    {
        CameraControl_Exposure = 4,
    }
}
