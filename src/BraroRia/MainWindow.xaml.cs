/*
 * Runs one lens-shading calibration session in a WPF window for a camera whose index is read from
 * shared memory. After the window loads, a background thread opens the device, reads its sensor
 * modes from flash and streams raw frames for each mode. The frame callback changes the shutter
 * until the frame brightness is inside a band, then computes four 24 x 32 gain tables, and the
 * thread waits for two volatile flags that the callback clears. The thread then stores the tables,
 * captures a preview per mode, and resets or reflashes the device. A USB watcher reopens the
 * device when it returns and captures a second preview per mode, and the mode radio buttons show
 * the two previews side by side.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TOTAL_CAMERA_API;
using static TOTAL_CAMERA_API.PRINEBEX_CAMERA_API;
using static TOTAL_CAMERA_API.PRINEBEX_CAMERA_LSC_API;
using System.IO.MemoryMappedFiles;
using System.Globalization;

namespace BraroRia
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs Nori_Xvision_LSC_Run_Operation; the thread is created in the Loaded handler, not in
        /// the constructor.
        /// </summary>
        private Thread LSC_Thread;                          //创建线程.
        private VERSION_INFO Dev_Version;                   //版本信息.
        private DEVICE_INFO Dev_Info;                       //设备信息.
        /// <summary>
        /// Every video format the device reports, filled once by the run thread; later lookups pick
        /// the fastest entry for a given width, height and format.
        /// </summary>
        private List<VIDEO_INFO> Video_Info;                //分辨率信息.
        /// <summary>
        /// Kept in a field so the delegate handed to the library stays reachable while the library
        /// can still call it; a delegate referenced only from native code could be collected.
        /// </summary>
        private PCall_Back_Frame Nori_VideoCallback;        //视频回调索引.
        private WriteableBitmap Frame_bitmap;               //位图缓存.
        /// <summary>
        /// BGR24 pixels of the last converted frame, width * height * 3 bytes, reallocated only
        /// when the frame size changes.
        /// </summary>
        private byte[] Frame_Buffer;                        //帧缓存.
        /// <summary>
        /// Milliseconds per frame of the current mode, rounded up: 30 fps gives 34. The callback
        /// sleeps twice this after each shutter change.
        /// </summary>
        private int Frame_Delay;                            //帧率.
        private UInt32 Cur_Mode;                            //Mode索引.
        /// <summary>
        /// Counts exposure-limit hits for the current mode; set back to 0 before each mode starts
        /// streaming.
        /// </summary>
        private UInt32 Max_Count;                           //曝光次数.
        /// <summary>
        /// Number of modes that found a YUY2 format; if it stays 0, the USB watch and the reset are
        /// skipped.
        /// </summary>
        private UInt32 Match_Count;                         //Mode匹配分辨率数.

        /// <summary>
        /// Indexed by mode value, not by position in the mode list, so a mode value missing from
        /// flash leaves a default slot with null images and zero size.
        /// </summary>
        private DataItem[] Lsc_DataItem;                    //包含数据结构
        private struct DataItem
        {
            /// <summary>
            /// Mode value, equal to the slot's index once the slot is filled.
            /// </summary>
            public byte Mode;
            /// <summary>
            /// The YUY2 format chosen during calibration; the final pass of the run thread switches
            /// it to MJPG before the previews are captured.
            /// </summary>
            public VIDEO_INFO Video_Info;
            /// <summary>
            /// Frame captured after the tables were stored and before the reset; Mode_Checked
            /// decodes it as an image.
            /// </summary>
            public byte[] Src_Image;
            /// <summary>
            /// Frame captured by the USB insert handler after the device came back.
            /// </summary>
            public byte[] Des_Image;
        }

        /// <summary>
        /// Taken from the first shared-memory byte; the insert handler may change it if the device
        /// returns at another index.
        /// </summary>
        private UInt32 Cur_Dev_Index;                       //当前设备索引
        /// <summary>
        /// Device count from the first library init; after the reset the insert handler waits until
        /// the count matches it again.
        /// </summary>
        private UInt32 Cur_DeviceNum;                       //当前设备数量
        private Boolean Manual_Exposure_Set;                //手动曝光仅开启一次:杜绝混杂Auto-Expose曝光
        /// <summary>
        /// Both flags are written by the frame callback on a library thread and polled by the run
        /// thread, which is why they are volatile.
        /// </summary>
        private volatile Boolean IS_flowing;                //判断曝光条件成立位置
        private volatile Boolean IS_LSC_Done;               //当前Mode已算出LSC表
        /// <summary>
        /// 0x100000 bytes (1 MiB). Nori_Xvision_Read_FW_9910 reads it as 256 pieces of 0x1000
        /// bytes, and Nori_Xvision_Reset_General writes it back whole.
        /// </summary>
        private static UInt32 FLASH_LENGTH_IC9910=0x100000; //9910器件FLASH长度
        /// <summary>
        /// Per-channel gain tables, 24 rows x 32 columns = 768 bytes each, filled by the LSC
        /// calculation and read by Nori_Xvision_CorrData_Write_Flash.
        /// </summary>
        private byte[] R_Lens_Table= new byte[768];
        private byte[] GR_Lens_Table = new byte[768];
        private byte[] GB_Lens_Table = new byte[768];
        private byte[] B_Lens_Table = new byte[768];
        /// <summary>
        /// Each entry packs GR, R, GB and B into one value, with GR in the top byte.
        /// </summary>
        private UInt32[] GRGB_Table= new UInt32[768];       //合并表
        /// <summary>
        /// In-memory copy of the whole flash of a Gen60 device. It is loaded once, patched with the
        /// tables, then passed to the firmware update on reset.
        /// </summary>
        private byte[] Device_FW_Data_IC9910=null;          //固件_9910.

        public MainWindow()
        {
            InitializeComponent();

            LSC_Thread = null;
            Dev_Version = new VERSION_INFO();
            Dev_Info = new DEVICE_INFO();
            Video_Info = new List<VIDEO_INFO>();
            Nori_VideoCallback = null;
            Frame_bitmap = null;
            Frame_Buffer = null;
            Frame_Delay = 0x00;

            Cur_Mode = 0;
            Max_Count = 0;
            Match_Count = 0;

            Lsc_DataItem = null;
            Cur_Dev_Index = 0;
            Cur_DeviceNum = 0;
            Manual_Exposure_Set = false;
            IS_flowing = true;
            Device_FW_Data_IC9910 = null;
            Log_Prefix=null;
            insertWatcher = null;
            removeWatcher =null;

            // Device work begins in the Loaded handler, once the window's controls exist; the
            // constructor only sets fields.
            this.Loaded += Nori_Xvision_Window_Loaded;
            this.Closing += Nori_Xvision_Window_Closing;
        }

        /// <summary>
        /// 从共享内存读出设备索引函数
        /// </summary>
        /// <param name="size"></param>
        /// <returns></returns>
        public byte[] ReadSharedMemory(int size)
        {
            // The mapping must already exist, because this method only opens it; any failure while
            // opening or reading returns null.
            const string MEMORY_MAP_NAME = "PRINEBEX_USB_Camera_Suite_GS_SHARE_MEM";
            try
            {
                using (var mmf = MemoryMappedFile.OpenExisting(
                           MEMORY_MAP_NAME,
                           MemoryMappedFileRights.Read))          // 订阅方只读
                using (var accessor = mmf.CreateViewAccessor(
                           0, size,
                           MemoryMappedFileAccess.Read))
                {
                    // The run thread asks for one byte, and buffer[0] becomes the device index.
                    var buffer = new byte[size];
                    accessor.ReadArray(0, buffer, 0, size);
                    return buffer;                                // (byte1, byte2, byte3, byte4)
                }
            }
            catch
            {
                /* 处理共享内存未创建 / 被占用 / 无权限等异常 */
                return null;
            }
        }

        /// <summary>
        /// 弹窗提示函数
        /// </summary>
        /// <param name="messageBoxText"></param>
        public void Nori_Xvision_MessageBox(string messageBoxText)
        {
            // Logs the text first, then shows a message box owned by this window that waits for
            // OK.
            Speedy.Delegate_UI_Thread_Updates(this.Dispatcher, () =>
            {
                AddLog(messageBoxText);
                MessageBox.Show(this, messageBoxText, "错误~", MessageBoxButton.OK, MessageBoxImage.Asterisk); // 显示错误信息
            });
        }

        private string Log_Prefix=null;
        /// <summary>
        /// Appends one line per call through the window's dispatcher, so the run thread, the frame
        /// callback and the watcher threads can all call it.
        /// </summary>
        private void AddLog(string text,bool IS_Clear=false)
        {
            // 切到 UI 线程
            Speedy.Delegate_UI_Thread_Updates(this.Dispatcher, () =>
            {
                // IS_Clear replaces the whole log with the saved Log_Prefix text followed by the
                // new line.
                if (IS_Clear)
                {
                    text= Log_Prefix + text;
                    LogTextBox.Clear();
                }
                LogTextBox.AppendText(text + "\n");
                // 自动滚到最新一行
                LogTextBox.ScrollToEnd();
            });
        }

        /// <summary>
        /// Builds a frozen black width x height image with the text centred in white, 36-unit Segoe
        /// UI; both image controls use it as a placeholder.
        /// </summary>
        public BitmapSource CreateTextImage(string text,int width,int height)
        {
            // 1. Create a RenderTargetBitmap  
            var bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);

            // 2. Draw into it  
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // a) 背景  
                dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, width, height));
                // b) 文本  
                var fmt = new FormattedText(
                             text,
                             CultureInfo.CurrentCulture,
                             FlowDirection.LeftToRight,
                             new Typeface("Segoe UI"),
                             36,
                             Brushes.White,
                             VisualTreeHelper.GetDpi(Application.Current.MainWindow).PixelsPerDip);
                // 居中  
                double x = (width - fmt.Width) / 2;
                // Example: for 400 x 300 with text measuring 120 x 48, the text starts at (140,
                // 126).
                double y = (height - fmt.Height) / 2;
                dc.DrawText(fmt, new Point(x, y));
            }

            // 3. Render and freeze  
            bmp.Render(visual);
            // A frozen bitmap is read-only and can be used from threads other than the one that
            // built it.
            bmp.Freeze();
            return bmp;
        }

        /// <summary>
        /// Flash读取(广义)
        /// </summary>
        /// <param name="Dev_Index"></param>
        /// <param name="iPieceIndex"></param>
        /// <param name="flash_data"></param>
        /// <returns></returns>
        public int Nori_Xvision_Flash_Read_General(UInt32 Dev_Index, 
                                                    UInt32 iPieceIndex, 
                                                    Byte[] flash_data)
        {
            if (Dev_Index < 0)
                return -1; // device index should be >= 0

            // 分配GCHandle来固定数据的内存位置，避免GC移动数据
            GCHandle handle = GCHandle.Alloc(flash_data, GCHandleType.Pinned);
            // 从Pinned类型的GCHandle获取指针
            IntPtr flash = handle.AddrOfPinnedObject();
            // The handle is freed right after this call, so the pointer is valid only during it.
            UInt32 Nori_ret = Nori_Xvision_Flash_Read_Api(Dev_Index, iPieceIndex, flash);
            // 释放固定的handle
            handle.Free();

            // Passes the library code through unchanged; 0 means success, as elsewhere in this
            // file.
            return (int)Nori_ret;
        }
        
        /// <summary>
        /// 拉流操作(广义)
        /// </summary>
        /// <param name="Dev_Index"></param>
        /// <param name="SW_Video"></param>
        /// <param name="Preview_Info"></param>
        /// <returns></returns>
        public UInt32 Nori_Xvision_Video_Streaming_Operation(UInt32 Dev_Index, 
                                                            Boolean SW_Video, 
                                                            VIDEO_INFO Preview_Info=default(VIDEO_INFO))
        {
            // Codes from each step are OR-ed together, so a nonzero result shows that some step
            // failed but not which one.
            UInt32 Nori_ret = 0;

            // Starting needs both SW_Video and a non-default format; SW_Video true with a default
            // format stops the stream instead.
            if (SW_Video && !Preview_Info.Equals(default(VIDEO_INFO)))
            {
                Nori_ret |= Nori_Xvision_DeviceVideoInit(Dev_Index, Preview_Info);

                Nori_VideoCallback = new PCall_Back_Frame(this.Nori_Xvision_VideoCallback);
                // The device index travels in the user argument, and the callback turns it back
                // with ToInt32.
                Nori_ret |= Nori_Xvision_VideoCallBack(Dev_Index, Nori_VideoCallback, new IntPtr(Dev_Index));
                // Raw frames go to the callback, which converts them to BGR24 itself.
                Nori_ret |= Nori_Xvision_SetVideoType(Dev_Index, E_VIDEO_TYPE.RAW_TYPE);
                Nori_ret |= Nori_Xvision_VideoStart(Dev_Index);
                Console.WriteLine("Nori_Xvision_Video_Streaming_Operation Start Nori_ret |=  {0}", Nori_ret);
            }
            else
            {
                Nori_ret |= Nori_Xvision_VideoStop(Dev_Index);
                Nori_ret |= Nori_Xvision_DeviceVideoUnInit(Dev_Index);
                Console.WriteLine("Nori_Xvision_Video_Streaming_Operation Stop Nori_ret |=  {0}", Nori_ret);
            }
            return Nori_ret;
        }

        /// <summary>
        /// 获取位图操作(广义)
        /// </summary>
        /// <param name="Dev_Index"></param>
        /// <param name="SW_Video"></param>
        /// <param name="Preview_Info"></param>
        /// <returns></returns>
        public UInt32 Nori_Xvision_Get_Mode_YUVData(UInt32 Dev_Index, 
                                                    Boolean SW_Video,
                                                    UInt32 mode=0,
                                                    string imageclass="src",
                                                    VIDEO_INFO Preview_Info= default(VIDEO_INFO))
        {
            // Captures one frame into Lsc_DataItem[mode], so that slot must already exist. Callers
            // pair a true call with a false call that stops the stream.
            UInt32 Nori_ret = 0;

            if (SW_Video&& !Preview_Info.Equals(default(VIDEO_INFO)))
            {
                Nori_ret |= Nori_Xvision_DeviceVideoInit(Dev_Index, Preview_Info);
                // Unlike the calibration stream, no callback is registered here; frames are pulled
                // with GetFrameBuff.
                Nori_ret |= Nori_Xvision_SetVideoType(Dev_Index, E_VIDEO_TYPE.RBG_TYPE);
                Nori_ret |= Nori_Xvision_VideoStart(Dev_Index);
                Console.WriteLine("Nori_ret = {0}", Nori_ret);

                IntPtr pdata;

                FRAME_BUFFER_OUT Preview_Buffer;
                // Each wait lasts one frame period rounded up: 30 fps gives ceil(33.33) = 34 ms.
                uint Delay= (uint)Math.Ceiling(1000.0f / Preview_Info.f_Fps);
                UInt32 Fail_Count = 0;
                while (true)
                {
                    UInt32 ret = Nori_Xvision_GetFrameBuff(Dev_Index, out pdata, Delay);
                    Console.WriteLine("ret = {0} timeoutMs = {1}", ret, Delay);
                    // A returned frame numbered below 50 is freed and the loop waits for the next
                    // one; the first frame numbered 50 or above leaves the loop and is still held.
                    if (ret == 0x00)
                    {
                        Preview_Buffer = Marshal.PtrToStructure<FRAME_BUFFER_OUT>(pdata);
                        if (Preview_Buffer.u_FrameNum >= 50) // 前50帧可能有问题，丢弃
                            break;
                        // Skipped frames go back to the library at once; the kept frame is freed
                        // after the copy below.
                        Nori_Xvision_FreeFrameBuff(Dev_Index, pdata);
                    }
                    // A failed call hands out no frame. After 300 failed waits (10 s at 30 fps)
                    // nothing is stored; the caller's next call stops the stream.
                    else if (++Fail_Count >= 300)
                    {
                        return Nori_ret | ret;
                    }
                }
                Console.WriteLine(string.Format("帧宽高: {0}x{1}", Preview_Info.u_Width, Preview_Info.u_Height));
                Console.WriteLine(string.Format("帧率: {0}", Preview_Info.f_Fps));
                Console.WriteLine(string.Format("帧格式: {0}", Preview_Info.u_Format));

                Console.WriteLine(string.Format("帧号: {0}", Preview_Buffer.u_FrameNum));
                Console.WriteLine(string.Format("帧长度: {0}", Preview_Buffer.u_FrameLen));
                Console.WriteLine(string.Format("帧宽高: {0}x{1}", Preview_Buffer.PixFormat.u_Width, Preview_Buffer.PixFormat.u_Height));
                Console.WriteLine(string.Format("帧率: {0}", Preview_Buffer.PixFormat.f_Fps));

                // With a null address or zero length the slot is left as it was, but the frame is
                // still freed.
                if (Preview_Buffer.pBufAddr != IntPtr.Zero && Preview_Buffer.u_FrameLen != 0)
                {
                    if (imageclass=="src")
                    {
                        // The copy lives in managed memory, so it stays valid after the frame is
                        // freed below.
                        Lsc_DataItem[mode].Src_Image = new byte[Preview_Buffer.u_FrameLen];
                        Marshal.Copy(Preview_Buffer.pBufAddr, Lsc_DataItem[mode].Src_Image, 0, (int)Preview_Buffer.u_FrameLen);
                    }
                    else if (imageclass == "des")
                    {
                        Lsc_DataItem[mode].Des_Image = new byte[Preview_Buffer.u_FrameLen];
                        Marshal.Copy(Preview_Buffer.pBufAddr, Lsc_DataItem[mode].Des_Image, 0, (int)Preview_Buffer.u_FrameLen);
                    }
                    else
                    {
                        // Any class string other than "src" or "des" fills Src_Image, the same as
                        // "src".
                        Lsc_DataItem[mode].Src_Image = new byte[Preview_Buffer.u_FrameLen];
                        Marshal.Copy(Preview_Buffer.pBufAddr, Lsc_DataItem[mode].Src_Image, 0, (int)Preview_Buffer.u_FrameLen);
                    }   
                }

                Nori_Xvision_FreeFrameBuff(Dev_Index, pdata);
                Console.WriteLine("Nori_Xvision_Get_Mode_YUVData Start Nori_ret |=  {0}", Nori_ret);
            }
            else
            {
                Nori_ret |= Nori_Xvision_VideoStop(Dev_Index);
                Nori_ret |= Nori_Xvision_DeviceVideoUnInit(Dev_Index);
                Console.WriteLine("Nori_Xvision_Get_Mode_YUVData Stop Nori_ret |=  {0}", Nori_ret);
            }
            return Nori_ret;
        }

        /// <summary>
        /// 调用LSC校正算法
        /// </summary>
        /// <param name="Dev_Index"></param>
        /// <param name="pdata"></param>
        /// <param name="Width"></param>
        /// <param name="Height"></param>
        /// <returns></returns>
        public UInt32 Nori_Xvision_LSC_Operation(UInt32 Dev_Index,IntPtr pdata, UInt32 Width, UInt32 Height)
        {
            // Computes the four gain tables from one raw frame and packs them into GRGB_Table. It
            // is called from inside the frame callback, so pdata is the frame still being
            // delivered. Sensor settings are read from the device, not passed in by the caller.
            UInt32 Nori_ret = 0;
            UInt32 Black_Level = 0;
            UInt32 Per_Block_Stride = 0;
            SENSOR_RAW_INFO SensorRawInfo = new SENSOR_RAW_INFO();
            Nori_ret |= Nori_Xvision_GetSensorRawInfo(Dev_Index, ref SensorRawInfo);                                            //获取Sensor 通道模式
            Nori_ret |= Nori_Xvision_Read_ISP_Register32(Dev_Index, 0x9001a6a4, ref Black_Level);                               //获取黑电平
            Nori_ret |= Nori_Xvision_Read_ISP_Register32(Dev_Index, 0x9001a6be, ref Per_Block_Stride);                          //获取块分布类型
            // Only bit 0x10 of the register matters: a value of 0x13 gives stride 128 and 0x03
            // gives 64.
            if ((Per_Block_Stride & 0x10) == 0)
            {
                Per_Block_Stride = 64;                                                                                          // stride 64
            }
            else
            {
                Per_Block_Stride = 128;                                                                                         // stride 128
            }
            Console.WriteLine("Nori_ret |=  {0}", Nori_ret);

            // The register value is divided by 4 before use. The video callback passes Black_Level
            // / 4 to Nori_Xvision_RawToBGR24 too, so both uses see the same value. Example: 0x100
            // becomes 0x40.
            Black_Level = Black_Level / 4;
            Console.WriteLine("{0} {1} {2} {3} {4} {5}", Width, Height, Black_Level, (byte)SensorRawInfo.raw_color_coding, Per_Block_Stride, (UInt32)SensorRawInfo.raw_depth);
            AddLog(string.Format("calculate: {0}, {1}, {2}, {3}, {4}, {5}", Width, Height, Black_Level, (byte)SensorRawInfo.raw_color_coding, Per_Block_Stride, (UInt32)SensorRawInfo.raw_depth));

            // All four channels get the same black level and block stride, with gains of 1.0.
            // The last two arguments give the 24 x 32 grid that fills the 768-entry tables.
            PRINEBEX_Camera_LSC_Init(Width, Height,Black_Level, Black_Level, Black_Level, Black_Level,
                                (byte)SensorRawInfo.raw_color_coding, Per_Block_Stride, Per_Block_Stride, Per_Block_Stride, Per_Block_Stride,
                                SensorRawInfo.raw_depth, 1.0, 1.0, 1.0, 1.0, 24, 32);                                               // LSC初始化函数
            // The raw frame is handed over as 16-bit samples.
            PRINEBEX_Camera_LSC_Set_RawData_U16(pdata);                                                                                 // LSC设置图像数据

            IntPtr r_matrix = IntPtr.Zero;                                                                                          // 存放顺序R        每像素8bit
            IntPtr gr_matrix = IntPtr.Zero;                                                                                         // 存放顺序GR       每像素8bit
            IntPtr gb_matrix = IntPtr.Zero;                                                                                         // 存放顺序GB       每像素8bit
            IntPtr b_matrix = IntPtr.Zero;                                                                                          // 存放顺序B        每像素8bit

            // The four table fields are pinned so the calculation can write into them directly;
            // each holds 768 bytes, one per grid cell.
            GCHandle pinned_R_Lens_Table = GCHandle.Alloc(R_Lens_Table, GCHandleType.Pinned);
            GCHandle pinned_GR_Lens_Table = GCHandle.Alloc(GR_Lens_Table, GCHandleType.Pinned);
            GCHandle pinned_GB_Lens_Table = GCHandle.Alloc(GB_Lens_Table, GCHandleType.Pinned);
            GCHandle pinned_B_Lens_Table = GCHandle.Alloc(B_Lens_Table, GCHandleType.Pinned);
            {
                r_matrix = pinned_R_Lens_Table.AddrOfPinnedObject();
                gr_matrix = pinned_GR_Lens_Table.AddrOfPinnedObject();
                gb_matrix = pinned_GB_Lens_Table.AddrOfPinnedObject();
                b_matrix = pinned_B_Lens_Table.AddrOfPinnedObject();

                PRINEBEX_Camera_LSC_Calculate(r_matrix, gr_matrix, gb_matrix, b_matrix);                                        // LSC计算函数
                for (int i = 0; i < 768; i++)
                {
                    // Example: GR 0x40, R 0x50, GB 0x41 and B 0x60 pack to 0x40504160.
                    // Nori_Xvision_Combination_Matrix with "uint32->uint8" splits the value back.
                    GRGB_Table[i] = (UInt32)((GR_Lens_Table[i] << 24) | (R_Lens_Table[i] << 16) | (GB_Lens_Table[i] << 8) | B_Lens_Table[i]);
                }
            }
            // The LSC library is uninitialised only after it has written the tables, and before
            // the pins are released.
            PRINEBEX_Camera_LSC_UnInit();                                                                                               // LSC反初始化函数
            pinned_R_Lens_Table.Free();
            pinned_GR_Lens_Table.Free();
            pinned_GB_Lens_Table.Free();
            pinned_B_Lens_Table.Free();

            // Only the device reads above feed the result; the LSC calls add nothing to it.
            return Nori_ret;
        }

        /// <summary>
        /// 获取固件类型
        /// </summary>
        /// <param name="Dev_Index"></param>
        /// <returns></returns>
        public uint Nori_Xvision_Read_Firmware_Type(UInt32 Dev_Index)
        {
            byte[] flash_data= new byte[4096];

            Nori_Xvision_Flash_Read_General(Dev_Index, 9, flash_data);
            // Joins bytes 600 to 603 of flash piece 9 in big-endian order: 0x12, 0x34, 0x56, 0x78
            // give 0x12345678.
            UInt32 FW_Type = (UInt32)(flash_data[600] << 24 | flash_data[601] << 16 | flash_data[602] << 8 | flash_data[603]);

            return FW_Type;
        }

        /// <summary>
        /// 获取设备9910的FW
        /// </summary>
        /// <param name="Dev_Index"></param>
        /// <returns></returns>
        public UInt32 Nori_Xvision_Read_FW_9910(UInt32 Dev_Index)
        {
            // Pinned scratch buffer for one 0x1000-byte piece; every piece lands here before being
            // copied into the image.
            byte[] data = new byte[4096];
            // 分配GCHandle来固定数据的内存位置，避免GC移动数据
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            IntPtr ptr = handle.AddrOfPinnedObject();

            UInt32 Nori_ret = 0;

            // Only Gen60 reads anything, and only while the image is still null, so later calls
            // reuse it. Other device types return 0.
            string DType = Speedy.GetString(Dev_Version.DeviceType);
            switch (DType)
            {
                case "Gen56":
                    break;
                case "Gen60":
                    if (Device_FW_Data_IC9910 == null)
                    {
                        UInt32 FLASH_LENGTH = 0x1000;
                        Device_FW_Data_IC9910 = new byte[FLASH_LENGTH_IC9910];
                        // 调用函数来编程Flash，传递内部Flash的缓冲池地址指针、地址、大小
                        for (UInt32 addr = 0; addr < (FLASH_LENGTH_IC9910 / FLASH_LENGTH); addr++)
                        {
                            // addr is a piece index, not a byte address: 256 pieces of 0x1000
                            // bytes cover 0x100000 bytes.
                            Nori_ret = Nori_Xvision_Flash_Read_Api(Dev_Index, addr, ptr);
                            if (Nori_ret != 0)
                            {
                                // On a failed read the loop stops with the image already
                                // allocated, so the pieces not yet read stay zero and the nonzero
                                // code is returned.
                                Nori_Xvision_MessageBox("FW读取有误!");
                                break;
                            }

                            // Example: after piece 127, progress is 128 / 256 * 100 = 50.00%.
                            float progress = (float)(addr + 1) / (FLASH_LENGTH_IC9910 / FLASH_LENGTH) * 100;
                            Console.WriteLine("{0}",progress);
                            // IS_Clear rebuilds the log from the saved Log_Prefix text, so the log
                            // shows one progress line instead of 256.
                            AddLog(string.Format("设备准备中 {0:F2}% ...", progress),true);

                            // Piece addr lands at byte addr * 0x1000; piece 12, for example, lands
                            // at 0xC000, where Nori_Xvision_CorrData_Write_Flash puts the mode 0
                            // tables.
                            Array.Copy(data, 0, Device_FW_Data_IC9910, addr * FLASH_LENGTH, FLASH_LENGTH);
                        }
                    }
                    break;
            }
            // 释放GCHandle
            handle.Free();

            return Nori_ret;
        }

        /// <summary>
        /// LSC Matrix 组合
        /// </summary>
        /// <param name="lens_grgb_matrix"></param>
        /// <param name="gr_matrix"></param>
        /// <param name="r_matrix"></param>
        /// <param name="gb_matrix"></param>
        /// <param name="b_matrix"></param>
        /// <param name="Oper"></param>
        public void Nori_Xvision_Combination_Matrix(UInt32[] lens_grgb_matrix,byte[] gr_matrix, byte[] r_matrix, byte[] gb_matrix, byte[] b_matrix,string Oper)
        {
            // Both directions walk the same 24 x 32 row-major grid, with cell (i, j) at index i *
            // 32 + j; any other Oper string changes nothing.
            switch (Oper)
            {
                //合并矩阵信息
                case "uint8->uint32":
                    for (int i = 0; i < 24; i++)
                    {
                        for (int j = 0; j < 32; j++)
                        {
                            // GR goes to the top byte and B to the bottom, the same packing as
                            // GRGB_Table.
                            lens_grgb_matrix[i * 32 + j] = (UInt32)(gr_matrix[i * 32 + j] << 24 | r_matrix[i * 32 + j] << 16 | gb_matrix[i * 32 + j] << 8 | b_matrix[i * 32 + j]);
                        }
                    }
                    break;
                //拆分矩阵信息
                case "uint32->uint8":
                    for (int i = 0; i < 24; i++)
                    {
                        for (int j = 0; j < 32; j++)
                        {
                            // Splits each entry back into the four byte tables; this runs before
                            // the tables are interleaved for the Gen60 image.
                            gr_matrix[i * 32 + j] = (byte)(lens_grgb_matrix[i * 32 + j] >> 24 & 0xFF);
                            r_matrix[i * 32 + j]  = (byte)(lens_grgb_matrix[i * 32 + j] >> 16 & 0xFF);
                            gb_matrix[i * 32 + j] = (byte)(lens_grgb_matrix[i * 32 + j] >> 8 & 0xFF);
                            b_matrix[i * 32 + j]  = (byte)(lens_grgb_matrix[i * 32 + j]  & 0xFF);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// 组合操作
        /// </summary>
        /// <param name="lens_grgb_matrix"></param>
        /// <param name="gr_matrix"></param>
        /// <param name="r_matrix"></param>
        /// <param name="gb_matrix"></param>
        /// <param name="b_matrix"></param>
        public void Nori_Xvision_Combination_Matrix_9900(byte[] lens_grgb_matrix,byte[] gr_matrix, byte[] r_matrix, byte[] gb_matrix, byte[] b_matrix)
        {
            // Writes each cell as four bytes B, GB, R, GR, which is the little-endian byte order
            // of the packed value, 768 * 4 = 3072 bytes in all. Example: 0x40504160 becomes 60 41
            // 50 40.
            for (int i = 0; i < 24; i++)
            {
                for (int j = 0; j < 32; j++)
                {
                    //合并矩阵信息
                    lens_grgb_matrix[(i * 32 + j) * 4 + 3] = gr_matrix[i * 32 + j];
                    lens_grgb_matrix[(i * 32 + j) * 4 + 2] = r_matrix[i * 32 + j];
                    lens_grgb_matrix[(i * 32 + j) * 4 + 1] = gb_matrix[i * 32 + j];
                    lens_grgb_matrix[(i * 32 + j) * 4]     = b_matrix[i * 32 + j];
                }
            }
        }

        /// <summary>
        /// Read Modes(广义)
        /// </summary>
        /// <param name="Dev_Index"></param>
        /// <returns></returns>
        public List<(byte P_SensorMode, UInt16 Width, UInt16 Height)> Nori_Xvision_Read_Modes_General(UInt32 Dev_Index)
        {
            // Scans one flash piece of fixed-size mode records and returns, sorted by mode, one
            // entry per distinct mode value with its largest width x height. Where the records
            // start and their byte order depend on the device type, the firmware type and the USB
            // version.
            UInt32 Pack_Num = 0;
            UInt32 Addr_Start = 0;
            UInt32 Offset_Nbt = 0;
            byte[] flash_data = new byte[4096];
            List<(byte P_SensorMode, UInt16 Width, UInt16 Height)> modeWHList = new List<(byte P_SensorMode, UInt16 Width, UInt16 Height)>();

            string DType = Speedy.GetString(Dev_Version.DeviceType);
            switch (DType)
            {
                case "Gen56":
                    Nori_Xvision_Flash_Read_General(Dev_Index, 48, flash_data);
                    Addr_Start = 768;                                                                   // mode[3][0] 起始地址          |全局4x768
                    Offset_Nbt = 26;                                                                    // mode[3][0]/mode[3][1]偏移量  |跨度16x26
                    // 0x200 / 26 = 19 records by integer division, covering bytes 768 to 1261.
                    Pack_Num = 0x200 / Offset_Nbt;
                    //Offset_Nbt:mode[3][3]/mode[3][4]偏移量
                    {
                        List<byte> modeList = new List<byte>();
                        UInt16[,] wh = new UInt16[Pack_Num, 2];
                        for (UInt32 index = 0; index < Pack_Num; index++)
                        {
                            UInt32 j = Addr_Start + index * Offset_Nbt;
                            byte P_SensorMode = flash_data[j];
                            // Sizes are big-endian here: bytes 0x07, 0x80 give 1920.
                            UInt16 width = (UInt16)((flash_data[j + 17] << 8) | flash_data[j + 18]);
                            UInt16 height = (UInt16)((flash_data[j + 19] << 8) | flash_data[j + 20]);

                            // wh has Pack_Num rows, one per possible mode value.
                            if (P_SensorMode >= Pack_Num)
                            {
                                // A record whose mode value is not below Pack_Num is reported and
                                // skipped.
                                MessageBox.Show("Mode索引有误", "错误");
                            }
                            else
                            {
                                // Only modes that the table holds are listed.
                                if (!modeList.Exists(t => t == P_SensorMode))               //mode去重
                                {
                                    modeList.Add(P_SensorMode);
                                }
                                // Keeps the largest area per mode. An equal area from a later
                                // entry replaces the earlier one.
                                if (wh[P_SensorMode, 0] * wh[P_SensorMode, 1] <= width * height) //同质mode取最大值
                                {
                                    wh[P_SensorMode, 0] = width;
                                    wh[P_SensorMode, 1] = height;
                                }
                            }
                        }
                        // Modes come out in the order they were first seen; the Sort at the end
                        // puts them in mode order.
                        for (int j = 0; j < modeList.Count; j++)
                        {
                            modeWHList.Add((modeList[j], wh[modeList[j], 0], wh[modeList[j], 1]));
                        }
                    }
                    break;
                case "Gen60":
                    UInt32 FLASH_SECTION = 0;
                    UInt32 FLASH_ADDR = 0;
                    UInt32 FLASH_OFFSET = 0;
                    UInt32 FLASH_OFFSET_AD = 0;
                    UInt32 FLASH_LEN = 0;
                    float FLASH_PACK = 0;

                    // The firmware type picks the record layout; a type below 0x80086062 leaves
                    // every layout value at 0.
                    UInt32 Firmware_type = Nori_Xvision_Read_Firmware_Type(Dev_Index);
                    if (Firmware_type == 0x80086062)
                    {
                        FLASH_SECTION = 0x13;
                        FLASH_ADDR = 0xE0;
                        FLASH_OFFSET = 0x7E0;
                        // 0x380 / 0x1C = 32 records of 28 bytes.
                        FLASH_PACK = 0x380;
                        FLASH_OFFSET_AD = 0x11;
                        Offset_Nbt = 0x1C;
                    }
                    else if (Firmware_type >= 0x80086063)
                    {
                        FLASH_SECTION = 0x14;
                        FLASH_ADDR = 0x100;
                        FLASH_OFFSET = 0x900;
                        FLASH_PACK = 0x400;
                        FLASH_OFFSET_AD = 0x15;
                        // 0x400 / 0x20 = 32 records of 32 bytes.
                        Offset_Nbt = 0x20;
                    }
                    // The descriptor's bcdUSB picks where the records start: 0x0201 uses
                    // FLASH_ADDR and 0x0320 uses FLASH_OFFSET. Any other value leaves Pack_Num at
                    // 0, so nothing is read and the list comes back empty.
                    if (Dev_Info.bcdUSB == 0x0201)
                    {
                        Nori_Xvision_Flash_Read_General(Dev_Index, FLASH_SECTION, flash_data);
                        Addr_Start = FLASH_ADDR;
                        FLASH_LEN = 1;
                        Pack_Num = (UInt32)Math.Floor(FLASH_PACK / (double)Offset_Nbt);
                        //Offset_Nbt:mode[3][3]/mode[3][4]偏移量
                    }
                    else if (Dev_Info.bcdUSB == 0x0320)
                    {
                        Nori_Xvision_Flash_Read_General(Dev_Index, FLASH_SECTION, flash_data);
                        Addr_Start = FLASH_OFFSET;
                        FLASH_LEN = 1;
                        Pack_Num = (UInt32)Math.Floor(FLASH_PACK / (double)Offset_Nbt);
                        //Offset_Nbt:mode[3][3]/mode[3][4]偏移量
                    }
                    {
                        List<byte> modeList = new List<byte>();
                        UInt16[,] wh = new UInt16[Pack_Num, 2];
                        for (UInt32 index = 0; index < Pack_Num; index++)
                        {
                            UInt32 j = Addr_Start + index * Offset_Nbt;
                            byte P_SensorMode = flash_data[j];
                            // Gen60 sizes are little-endian, starting at record offset
                            // FLASH_OFFSET_AD + 1. In the 0x80086062 layout width is bytes 18-19
                            // and height 20-21; bytes 0x80, 0x07 give 1920.
                            UInt16 width  = (UInt16)(flash_data[j + FLASH_OFFSET_AD + FLASH_LEN] | (flash_data[j+(FLASH_OFFSET_AD+1) +FLASH_LEN] << 8));
                            UInt16 height = (UInt16)(flash_data[j + (FLASH_OFFSET_AD+2) + FLASH_LEN] | (flash_data[j + (FLASH_OFFSET_AD+3) + FLASH_LEN] << 8));

                            if (P_SensorMode >= Pack_Num)
                            {
                                MessageBox.Show("Mode索引有误", "错误");
                            }
                            else
                            {
                                // Only modes that the table holds are listed.
                                if (!modeList.Exists(t => t == P_SensorMode))               //mode去重
                                {
                                    modeList.Add(P_SensorMode);
                                }
                                // An empty slot has area 0, so the first record of each mode is
                                // always stored.
                                if (wh[P_SensorMode, 0] * wh[P_SensorMode, 1] <= width * height) //同质mode取最大值
                                {
                                    wh[P_SensorMode, 0] = width;
                                    wh[P_SensorMode, 1] = height;
                                }
                            }
                        }
                        for (int j = 0; j < modeList.Count; j++)
                        {
                            modeWHList.Add((modeList[j], wh[modeList[j], 0], wh[modeList[j], 1]));
                        }
                    }
                    break;
                
            }
            // Value tuples compare by mode first, and each mode appears once, so the last entry
            // has the largest mode; the run thread sizes Lsc_DataItem from it.
            modeWHList.Sort();

            return modeWHList;
        }

        /// <summary>
        /// 矫正表存储
        /// </summary>
        /// <param name="Dev_Index"></param>
        /// <param name="P_Mode"></param>
        /// <returns></returns>
        public UInt32 Nori_Xvision_CorrData_Write_Flash(UInt32 Dev_Index, UInt32 P_Mode)
        {
            // Stores the current tables for mode P_Mode. Gen56 writes them to flash at once, while
            // Gen60 only patches the in-memory image, which reaches the device in
            // Nori_Xvision_Reset_General. Mode values above 2 store nothing, and only the Gen56
            // writes feed the return code.
            UInt32 Nori_ret = 0;
            byte[] flash_data = new byte[4096];
            GCHandle handle = GCHandle.Alloc(flash_data, GCHandleType.Pinned);
            IntPtr flash = handle.AddrOfPinnedObject();

            // These refer to the table fields themselves; nothing is copied.
            byte[] byRGainMatrix = R_Lens_Table;
            byte[] byGRGainMatrix = GR_Lens_Table;
            byte[] byBGainMatrix = B_Lens_Table;
            byte[] byGBGainMatrix = GB_Lens_Table;
            UInt32[] lens_grgb_matrix = GRGB_Table;

            string DType = Speedy.GetString(Dev_Version.DeviceType);
            switch (DType)
            {
                case "Gen56":
                    // 0xC00 = 3072 bytes, holding R, GR, B and GB at 768 bytes each, in that
                    // order, which differs from GRGB_Table's GR, R, GB, B.
                    byte[] data = new byte[0xC00];
                    if (P_Mode == 0)
                    {
                        Buffer.BlockCopy(byRGainMatrix, 0, data, 0, 768);
                        Buffer.BlockCopy(byGRGainMatrix, 0, data, 768, 768);
                        Buffer.BlockCopy(byBGainMatrix, 0, data, 2 * 768, 768);
                        Buffer.BlockCopy(byGBGainMatrix, 0, data, 3 * 768, 768);
                        // Read-modify-write: the piece is read into the pinned buffer first, so
                        // bytes outside the tables keep their old content. Mode 0 fills bytes
                        // 0-3071 of piece 59.
                        Nori_ret |= Nori_Xvision_Flash_Read_Api(Dev_Index, 59, flash);
                        Buffer.BlockCopy(data, 0, flash_data, 0, 3072);
                        Nori_ret |= Nori_Xvision_Flash_Write_Api(Dev_Index, 59, flash);
                        Console.WriteLine("Mode 0 完成");
                        AddLog("Mode 0 Complete");

                    }
                    else if (P_Mode == 1)
                    {
                        Buffer.BlockCopy(byRGainMatrix, 0, data, 0, 768);
                        Buffer.BlockCopy(byGRGainMatrix, 0, data, 768, 768);
                        Buffer.BlockCopy(byBGainMatrix, 0, data, 2 * 768, 768);
                        Buffer.BlockCopy(byGBGainMatrix, 0, data, 3 * 768, 768);
                        Nori_ret |= Nori_Xvision_Flash_Read_Api(Dev_Index, 61, flash);
                        // Mode 1 fills bytes 768-3839 of piece 61.
                        Buffer.BlockCopy(data, 0, flash_data, 768, 3072);
                        Nori_ret |= Nori_Xvision_Flash_Write_Api(Dev_Index, 61, flash);
                        Console.WriteLine("Mode 1 完成");
                        AddLog("Mode 1 Complete");
                    }
                    else if (P_Mode == 2)
                    {
                        Buffer.BlockCopy(byRGainMatrix, 0, data, 0, 768);
                        Buffer.BlockCopy(byGRGainMatrix, 0, data, 768, 768);
                        Buffer.BlockCopy(byBGainMatrix, 0, data, 2 * 768, 768);
                        Buffer.BlockCopy(byGBGainMatrix, 0, data, 3 * 768, 768);
                        Nori_ret |= Nori_Xvision_Flash_Read_Api(Dev_Index, 61, flash);
                        // Mode 2 spans two pieces: its first 256 bytes fill bytes 3840-4095 of
                        // piece 61, and the other 2816 start piece 62, for 256 + 2816 = 3072.
                        Buffer.BlockCopy(data, 0, flash_data, 3840, 256);
                        Nori_ret |= Nori_Xvision_Flash_Write_Api(Dev_Index, 61, flash);

                        Nori_ret |= Nori_Xvision_Flash_Read_Api(Dev_Index, 62, flash);
                        Buffer.BlockCopy(data, 256, flash_data, 0, 2816);
                        Nori_ret |= Nori_Xvision_Flash_Write_Api(Dev_Index, 62, flash);

                        Console.WriteLine("Mode 2 完成");
                        AddLog("Mode 2 Complete");
                    }
                    break;
                case "Gen60":
                    byte[] binGRGRGB = new byte[3072];
                    // Loads the 1 MiB image on first use; its result is not checked here.
                    Nori_Xvision_Read_FW_9910(Dev_Index);
                    // Each mode's 3072 bytes go to a fixed image offset: 0xC000, 0xD000 or 0xE000,
                    // which are pieces 12, 13 and 14.
                    if (P_Mode == 0)
                    {
                        //组合表
                        Nori_Xvision_Combination_Matrix(lens_grgb_matrix, byGRGainMatrix, byRGainMatrix, byGBGainMatrix, byBGainMatrix, "uint32->uint8");
                        // Interleaves the tables restored by the split above into 4 bytes per
                        // cell.
                        Nori_Xvision_Combination_Matrix_9900(binGRGRGB, byGRGainMatrix, byRGainMatrix, byGBGainMatrix, byBGainMatrix);
                        //拷贝矩阵信息
                        Array.Copy(binGRGRGB, 0, Device_FW_Data_IC9910, 0xC000, 3072);
                        Console.WriteLine("Mode 0 完成");
                        AddLog("Mode 0 Complete");
                    }
                    else if (P_Mode == 1)
                    {
                        //组合表
                        Nori_Xvision_Combination_Matrix(lens_grgb_matrix, byGRGainMatrix, byRGainMatrix, byGBGainMatrix, byBGainMatrix, "uint32->uint8");
                        Nori_Xvision_Combination_Matrix_9900(binGRGRGB, byGRGainMatrix, byRGainMatrix, byGBGainMatrix, byBGainMatrix);
                        //拷贝矩阵信息
                        Array.Copy(binGRGRGB, 0, Device_FW_Data_IC9910, 0xD000, 3072);
                        Console.WriteLine("Mode 1 完成");
                        AddLog("Mode 1 Complete");
                    }
                    else if (P_Mode == 2)
                    {
                        //组合表
                        Nori_Xvision_Combination_Matrix(lens_grgb_matrix, byGRGainMatrix, byRGainMatrix, byGBGainMatrix, byBGainMatrix, "uint32->uint8");
                        Nori_Xvision_Combination_Matrix_9900(binGRGRGB, byGRGainMatrix, byRGainMatrix, byGBGainMatrix, byBGainMatrix);
                        //拷贝矩阵信息
                        Array.Copy(binGRGRGB, 0, Device_FW_Data_IC9910, 0xE000, 3072);
                        Console.WriteLine("Mode 2 完成");
                        AddLog("Mode 2 Complete");
                    }
                    break;
            }
            handle.Free();
            return Nori_ret;
        }

        /// <summary>
        /// 设备重启类型(广义)
        /// </summary>
        /// <param name="Dev_Index"></param>
        /// <returns></returns>
        public UInt32 Nori_Xvision_Reset_General(UInt32 Dev_Index)
        {
            // 0x8006 is returned for a device type matching neither case, or for Gen60 when no
            // image was loaded; the run thread then shows a failed-reset message.
            UInt32 Nori_ret = 0x8006;
            string DType = Speedy.GetString(Dev_Version.DeviceType);
            switch (DType)
            {
                case "Gen56":
                    Nori_ret = Nori_Xvision_Reset(Dev_Index);                                   //软复位
                    // The Gen56 result is read as signed: any value of 0 or more counts as success
                    // and becomes 0.
                    if ((Int32)Nori_ret >= 0)
                        Nori_ret = 0;
                    break;
                case "Gen60":
                    if (Device_FW_Data_IC9910 != null)
                    {
                        GCHandle handle = GCHandle.Alloc(Device_FW_Data_IC9910, GCHandleType.Pinned);
                        IntPtr ptr_fw = handle.AddrOfPinnedObject();

                        // 调用函数来编程Flash，传递内部Flash的缓冲池地址指针、地址、大小
                        float progress = 0f;
                        // The whole image, tables included, goes back to the device in one update;
                        // the library fills progress, which is not used afterwards.
                        Nori_ret = Nori_Xvision_FirmWareUpdate(Dev_Index, ptr_fw, FLASH_LENGTH_IC9910, ref progress);

                        handle.Free();
                    }
                    break;
            }
            return Nori_ret;
        }

        /// <summary>
        /// Lets another process close this app: any client connection to the named pipe shuts the
        /// application down, whatever the client sends. An exception ends the listener thread
        /// without a message.
        /// </summary>
        public static void SingleInstanceListener_Start()
        {
            var t = new Thread(() =>
            {
                try
                {
                    // 1. 创建命名管道服务器
                    var pipeServer = new System.IO.Pipes.NamedPipeServerStream("YourAppExitPipe", System.IO.Pipes.PipeDirection.In);

                    // 2. 循环等待连接和消息
                    while (true)
                    {
                        // 等待客户端连接
                        pipeServer.WaitForConnection();

                        // 3. 【关键】如果收到连接，无论收到什么，都执行关闭操作
                        //    因为这个监听器只为一个目的服务：关闭程序
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Application.Current.Shutdown(); // 优雅地关闭当前实例
                        });
                    }
                }
                catch
                {
                    // 处理异常，例如管道被强制关闭
                    // 在退出的瞬间很可能会发生异常，这是正常的
                }
            });

            t.IsBackground = true; // 设为后台线程，不影响程序退出
            t.Start();
        }

        /// <summary>
        /// Both watchers are created by StartUsbWatch just before the reset and disposed by
        /// StopUsbWatch once the insert handler has finished.
        /// </summary>
        private System.Management.ManagementEventWatcher insertWatcher;
        private System.Management.ManagementEventWatcher removeWatcher;
        /// <summary>
        /// Listens for Camera-class device arrival and removal; the WITHIN 1 clause has WMI poll
        /// once a second.
        /// </summary>
        private void StartUsbWatch()
        {
            // WQL：新建 / 删除 Win32_PnPEntity 实例（USB 等设备插拔一定会触发）
            // 插入监听
            insertWatcher = new System.Management.ManagementEventWatcher(
                new System.Management.WqlEventQuery("SELECT * FROM __InstanceCreationEvent " +
                                   "WITHIN 1 WHERE TargetInstance ISA 'Win32_PnPEntity' " +
                                   "AND TargetInstance.PNPClass = 'Camera'"));
            // The device work runs on a new thread, so this handler returns at once.
            insertWatcher.EventArrived += (s, e) =>
            {
                var inst = (System.Management.ManagementBaseObject)e.NewEvent["TargetInstance"];
                var name = inst["Name"]?.ToString();
                if (name != null)
                {
                    Console.WriteLine("相机插入: " + name);
                    AddLog("相机插入: " + name);
                    new Thread(() =>   //异步执行操作
                    {
                        UInt32 Nori_ret = 0;
                        UInt32 DeviceNum = 0;
                        // Up to 20 tries, one second apart: each try initialises the library and
                        // stops once the device count matches Cur_DeviceNum. A try with another
                        // count uninitialises before the next one, the 20th included.
                        for (int i = 0; i < 20; i++)
                        {
                            Thread.Sleep(1000);
                            Nori_ret |= Nori_Xvision_Init(0x0101, ref DeviceNum);
                            Console.WriteLine("线程输出, Nori_ret = {0} DeviceNum = {1}", Nori_ret, DeviceNum);
                            if (DeviceNum == Cur_DeviceNum)
                            {
                                break;
                            }
                            Nori_ret |= Nori_Xvision_UnInit();
                        }
                        // If the device at the old index has another ID, every index is searched
                        // for the saved ID. With no match, Cur_Dev_Index is kept, the check below
                        // fails and no preview is taken.
                        if (DeviceNum > Cur_Dev_Index)
                        {
                            DEVICE_INFO Dev_Info_n = new DEVICE_INFO();
                            Nori_ret |= Nori_Xvision_GetDeviceInfo(Cur_Dev_Index, ref Dev_Info_n);
                            if (!Dev_Info_n.deviceID.SequenceEqual(Dev_Info.deviceID))
                            {
                                for (UInt32 i = 0; i < DeviceNum; i++)
                                {
                                    Nori_ret |= Nori_Xvision_GetDeviceInfo(i, ref Dev_Info_n);
                                    if (Dev_Info_n.deviceID.SequenceEqual(Dev_Info.deviceID))
                                    {
                                        Cur_Dev_Index = i;
                                        break;
                                    }
                                }
                            }

                            Console.WriteLine("this.Cur_Dev_Index = {0}", Cur_Dev_Index);
                            Console.WriteLine("{0}", Speedy.GetString(Dev_Info_n.deviceID));
                            Console.WriteLine("{0}", Speedy.GetString(Dev_Info.deviceID));
                            Console.WriteLine("{0}", Dev_Info_n.deviceID.SequenceEqual(Dev_Info.deviceID));
                            Console.WriteLine("{0}", DeviceNum, Cur_Dev_Index);
                            if (Dev_Info_n.deviceID.SequenceEqual(Dev_Info.deviceID) && DeviceNum > Cur_Dev_Index)
                            {
                                if (Lsc_DataItem != null)
                                {
                                    for (int j = 0; j < Lsc_DataItem.Length; j++)
                                    {
                                        // Looks up each slot's saved format, which the run thread
                                        // switched to MJPG; empty slots have size 0 and find
                                        // nothing.
                                        VIDEO_INFO Preview_Info = Video_Info
                                                                 .Where(x => x.u_Width == Lsc_DataItem[j].Video_Info.u_Width &&
                                                                        x.u_Height == Lsc_DataItem[j].Video_Info.u_Height &&
                                                                        x.u_Format == Lsc_DataItem[j].Video_Info.u_Format)
                                                                 .OrderByDescending(x => x.f_Fps)
                                                                 .FirstOrDefault();
                                        if (!Preview_Info.Equals(default(VIDEO_INFO)))
                                        {
                                            // Captures a frame into Des_Image, then stops the
                                            // stream.
                                            Nori_Xvision_Get_Mode_YUVData(Cur_Dev_Index, true, Lsc_DataItem[j].Mode, "des", Lsc_DataItem[j].Video_Info);
                                            Nori_Xvision_Get_Mode_YUVData(Cur_Dev_Index, false, 0, "src", default(VIDEO_INFO));

                                            Speedy.Delegate_UI_Thread_Updates(this.Dispatcher, () =>
                                            {
                                                // Only modes that got a frame here show their radio
                                                // button.
                                                switch (Lsc_DataItem[j].Mode)
                                                {
                                                    case 0: Mode0_Radio.Visibility = Visibility.Visible; break;
                                                    case 1: Mode1_Radio.Visibility = Visibility.Visible; break;
                                                    case 2: Mode2_Radio.Visibility = Visibility.Visible; break;
                                                    case 3: Mode3_Radio.Visibility = Visibility.Visible; break;
                                                }
                                                AddLog(string.Format("Mode {0} Des Image Get Success", Lsc_DataItem[j].Mode));
                                            });
                                        }
                                        else
                                        {
                                            AddLog(string.Format("Mode {0} Des Image Get Error", Lsc_DataItem[j].Mode));
                                        }
                                    }
                                    // Calls the handler directly with Mode0_Radio, so the first
                                    // pair shown is mode 0's.
                                    Speedy.Delegate_UI_Thread_Updates(this.Dispatcher, () => Mode_Checked(this.Mode0_Radio, new RoutedEventArgs()));
                                }
                            }
                        }

                        // The watcher serves one reconnection only: whatever happened above, it is
                        // stopped and the library is uninitialised.
                        StopUsbWatch();
                        Nori_ret |= Nori_Xvision_UnInit();                                          //LIBUSB注销
                    }).Start();
                }
            };
            insertWatcher.Start();


            // 拔出监听
            removeWatcher = new System.Management.ManagementEventWatcher(
                new System.Management.WqlEventQuery("SELECT * FROM __InstanceDeletionEvent " +
                                   "WITHIN 1 WHERE TargetInstance ISA 'Win32_PnPEntity' " +
                                   "AND TargetInstance.PNPClass = 'Camera'"));
            // Removal is only written to the console.
            removeWatcher.EventArrived += (s, e) =>
            {
                var inst = (System.Management.ManagementBaseObject)e.NewEvent["TargetInstance"];
                var name = inst["Name"]?.ToString();
                if (name != null)
                {
                    Console.WriteLine("相机拔出: " + name);
                }
            };
            removeWatcher.Start();
        }
        /// <summary>
        /// Every call is null-checked, so this can run more than once; the fields are cleared
        /// afterwards.
        /// </summary>
        private void StopUsbWatch()
        {
            insertWatcher?.Stop(); insertWatcher?.Dispose();
            removeWatcher?.Stop(); removeWatcher?.Dispose();
            insertWatcher = removeWatcher = null;
        }


        /// <summary>
        /// 窗口加载函数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Nori_Xvision_Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Calibration runs on a background STA thread, so an open window does not wait on it,
            // and the thread does not keep the process alive after close.
            LSC_Thread = new Thread(Nori_Xvision_LSC_Run_Operation);
            LSC_Thread.SetApartmentState(ApartmentState.STA);
            LSC_Thread.IsBackground = true;
            LSC_Thread.Start();
            SingleInstanceListener_Start(); // 监听进程退出
        }

        /// <summary>
        /// 窗口关闭函数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Nori_Xvision_Window_Closing(object sender, CancelEventArgs e)
        {
            Console.WriteLine("窗口即将关闭");
            try
            {
                // Stops streaming and releases the library when the index points at a device; any
                // exception is swallowed, so the device cannot stop the window from closing.
                if (Cur_DeviceNum > Cur_Dev_Index)
                {
                    Nori_Xvision_Video_Streaming_Operation(Cur_Dev_Index, false);                   //拉流
                    Nori_Xvision_UnInit();                                                          //LIBUSB注销
                }
            }
            catch {}
        }

        /// <summary>
        /// 显示加载窗口函数
        /// </summary>
        /// <param name="win"> 窗口 </param>
        public async Task CountdownInTitleAsync(Window win)
        {
            // Counts down in the title, one step a second, then closes the window.
            string title = win.Title;
            // Takes about 60 seconds: a title "T" shows "T  60 s" down to "T  1 s", then the
            // window closes.
            for (int i = 60; i > 0; i--)
            {
                win.Title = string.Format("{0}  {1} s", title, i);
                await Task.Delay(1000);
            }
            win.Close();
        }

        /// <summary>
        /// LSC流程
        /// </summary>
        public void Nori_Xvision_LSC_Run_Operation()
        {
            // 切到 UI 线程,初始化界面
            Speedy.Delegate_UI_Thread_Updates(this.Dispatcher, () =>
            {
                Src_VideoImage.Source = CreateTextImage("校正前", 400, 300);
                Des_VideoImage.Source = CreateTextImage("校正后", 400, 300);
            });

            UInt32 Nori_ret;

            // Only one byte of shared memory is read, so only device indexes 0 to 255 can be
            // given.
            byte[] data = ReadSharedMemory(1);
            if (data != null)
            {
                Console.WriteLine("{0}",data[0]);
                AddLog(string.Format("Device {0} Start",data[0]));
                // 切到 UI 线程,获取"开始连接中"字符串
                Speedy.Delegate_UI_Thread_Updates(this.Dispatcher, () =>
                {
                    // Saves the log so far as the prefix that AddLog's IS_Clear mode keeps when it
                    // rewrites the progress line.
                    Log_Prefix = LogTextBox.Text;
                });
                this.Cur_Dev_Index = data[0];
            }
            else
            {
                Console.WriteLine("没有从共享内存中读出设备索引");
                AddLog("Device Index Get Fail");
                // Without a device index the run ends here, before the countdown, so the window
                // stays open.
                return;
            }

            // Fresh state for this run; the firmware image is reloaded below.
            Device_FW_Data_IC9910 = null;
            Cur_DeviceNum = 0;
            Match_Count = 0;
            // Init reports the device count. A failed init, or an index at or beyond the count,
            // skips straight to the countdown.
            Nori_ret = Nori_Xvision_Init(0x101, ref Cur_DeviceNum);                                 //LIBUSB初始化
            AddLog(string.Format("Device Number {0}", Cur_DeviceNum));
            if (Nori_ret == 0)
            {
                if (Cur_DeviceNum > Cur_Dev_Index)
                {
                    Nori_ret |= Nori_Xvision_GetVersion(Cur_Dev_Index, ref Dev_Version);           //获取设备名称
                    Nori_ret |= Nori_Xvision_GetDeviceInfo(Cur_Dev_Index, ref Dev_Info);           //获取设备信息
                    // For Gen60 this loads the whole 1 MiB flash, logging progress; any failure so
                    // far ends the run without the countdown.
                    Nori_ret |= Nori_Xvision_Read_FW_9910(Cur_Dev_Index);                          //获取FW
                    if (Nori_ret != 0)
                    {
                        return;
                    }
                    UInt32 out_count = 0;
                    // Codes from the format reads are OR-ed in and first checked after the first
                    // stream start below.
                    Nori_ret |= Nori_Xvision_GetDeviceVideoInfoSize(Cur_Dev_Index, ref out_count); //获取取片大小
                    for (UInt32 i = 0; i < out_count; i++)                                          //取片
                    {
                        VIDEO_INFO TmpVideoInfo = new VIDEO_INFO();
                        Nori_ret |= Nori_Xvision_GetDeviceVideoInfo(Cur_Dev_Index, i, ref TmpVideoInfo);
                        Video_Info.Add(TmpVideoInfo);
                    }
                    var Mode_WH_List = Nori_Xvision_Read_Modes_General(Cur_Dev_Index);              //分辨率缓存
                    Console.WriteLine("Mode_WH_List Count = {0}", Mode_WH_List.Count);
                    AddLog(string.Format("Mode Number {0}", Mode_WH_List.Count));
                    if (Mode_WH_List.Count > 0)
                    {
                        // Sized by the largest mode value: modes 0 and 2 give 3 slots, with slot 1
                        // left default.
                        Lsc_DataItem = new DataItem[Mode_WH_List.Last().P_SensorMode + 1];
                    }
                    foreach (var (mode, w, h) in Mode_WH_List)
                    {
                        // Picks the YUY2 format with the highest frame rate at exactly the mode's
                        // size; a mode without one is logged and skipped.
                        VIDEO_INFO Preview_Info = Video_Info                                                //缩小测试量
                                               .Where(x => x.u_Width == w &&
                                                           x.u_Height == h &&
                                                           x.u_Format == 0x32595559)                        //VIDEO_MEDIA_TYPE_YUY2
                                               .OrderByDescending(x => x.f_Fps)                             //按帧率从高到低排序
                                               .FirstOrDefault();                                           //选取排序后的第一行

                        if (!Preview_Info.Equals(default(VIDEO_INFO)))
                        {
                            // Example: 30 fps gives 34 ms. The callback reads this value, so it
                            // must be set before streaming starts.
                            Frame_Delay = (int)Math.Ceiling(1000.0f/ Preview_Info.f_Fps);
                            Cur_Mode = mode;
                            // Lsc_DataItem is indexed by the mode value and runs up to the largest
                            // listed mode.
                            Lsc_DataItem[mode].Mode = mode;
                            Lsc_DataItem[mode].Video_Info = Preview_Info;
                            Console.WriteLine("{0} 0x{1:x} {2} {3}", mode, Preview_Info.u_Format, Preview_Info.u_Width, Preview_Info.u_Height);
                            AddLog(string.Format("Mode {0} Start {1} x {2}", mode, Preview_Info.u_Width, Preview_Info.u_Height));
                            // Flags and counter are reset before streaming so the callback starts
                            // a fresh exposure search for this mode.
                            IS_flowing = true;
                            IS_LSC_Done = false;
                            Max_Count = 0;
                            Match_Count++;
                            Nori_ret |= Nori_Xvision_Video_Streaming_Operation(Cur_Dev_Index, true, Preview_Info);
                            if (Nori_ret != 0)
                            {
                                Nori_Xvision_MessageBox("开启预览失败!");
                                return;
                            }
                            // Waits on this thread until the video callback clears IS_flowing. That
                            // happens after the LSC tables were computed, after the fourth
                            // exposure-limit hit, or after a library failure in the callback.
                            while (IS_flowing) { Thread.Sleep(10); } //不满足亮度条件则继续调曝光直到最大曝光次数.
                            // Stops the stream whether or not tables were computed; after a
                            // library error the callback has already stopped it.
                            Nori_Xvision_Video_Streaming_Operation(Cur_Dev_Index, false);
                            // A mode whose tables were not computed writes nothing, so its slot
                            // keeps what it held.
                            if (!IS_LSC_Done)
                            {
                                continue;
                            }
                            // Writes whatever the table fields hold, so it must follow this mode's
                            // LSC computation in the callback; the IS_LSC_Done check above makes
                            // sure of that.
                            Nori_ret |= Nori_Xvision_CorrData_Write_Flash(Cur_Dev_Index, mode);
                            if (Nori_ret != 0)
                            {
                                Nori_Xvision_MessageBox("写入数据失败!");
                                return;
                            }
                        }
                        else
                        {
                            AddLog(string.Format("Set {0} x {1} VIDEO_MEDIA_TYPE_YUY2 Error", w, h));
                        }
                    }
                }
            }

            // The preview pass needs a zero result code; skipped modes leave the code unchanged.
            if (Cur_DeviceNum > Cur_Dev_Index && Nori_ret==0)
            {
                if (Lsc_DataItem != null)
                {
                    // Sets the exposure control back to 1; the callback had set it to 2 together
                    // with a manual shutter.
                    Nori_Xvision_SetCameraTerminalControl(Cur_Dev_Index, tagCameraControlProperty.CameraControl_Exposure, 0, 1);
                    for (int j = 0; j < Lsc_DataItem.Length; j++)
                    {
                        // Every slot's format becomes MJPG, empty slots included; the insert
                        // handler later looks up this same format.
                        Lsc_DataItem[j].Video_Info.u_Format = 0x47504A4D;                               //VIDEO_MEDIA_TYPE_MJPG
                        VIDEO_INFO Preview_Info = Video_Info                                            //缩小测试量
                                               .Where(x => x.u_Width == Lsc_DataItem[j].Video_Info.u_Width &&
                                                           x.u_Height == Lsc_DataItem[j].Video_Info.u_Height &&
                                                           x.u_Format == Lsc_DataItem[j].Video_Info.u_Format)
                                               .OrderByDescending(x => x.f_Fps)                             //按帧率从高到低排序
                                               .FirstOrDefault();                                           //选取排序后的第一行

                        if (!Preview_Info.Equals(default(VIDEO_INFO)))
                        {
                            // Taken before the reset and shown in Src_VideoImage by Mode_Checked,
                            // beside the frame captured after the device returns.
                            Nori_Xvision_Get_Mode_YUVData(Cur_Dev_Index, true, Lsc_DataItem[j].Mode, "src", Lsc_DataItem[j].Video_Info);
                            Nori_Xvision_Get_Mode_YUVData(Cur_Dev_Index, false, 0, "src", default(VIDEO_INFO));
                            AddLog(string.Format("Mode {0} Src Image Get Success", Lsc_DataItem[j].Mode));
                        }
                        else
                        {
                            AddLog(string.Format("Mode {0} Src Image Get Error", Lsc_DataItem[j].Mode));
                        }
                    }

                    // Match_Count counts modes that found a YUY2 format. With none, the device is
                    // neither reset nor watched.
                    if (Match_Count != 0)
                    {
                        // The watch starts before the reset so that the device's return after it
                        // is caught.
                        StartUsbWatch();
                        // Gen56 does a soft reset; Gen60 writes back the patched image, which
                        // carries the new tables.
                        Nori_ret = Nori_Xvision_Reset_General(Cur_Dev_Index);                    //软重启
                        if (Nori_ret != 0) Nori_Xvision_MessageBox("软重启失败!");
                        Console.WriteLine("软重启返回 = {0}  校正结束~~~~~~~~~~~~~~", Nori_ret);
                    }
                }
                else
                {
                    // Reached only when flash listed no mode at all.
                    Nori_Xvision_MessageBox("未找到对应格式!");
                }
                // Closes the run thread's library session; the insert handler opens its own.
                Nori_Xvision_UnInit();                                                                  //LIBUSB注销
            }

            // 切到 UI 线程
            Speedy.Delegate_UI_Thread_Updates(this.Dispatcher, async () =>
            {
                // Only runs that reach this point get the countdown and close; the early returns
                // above leave the window open.
                await CountdownInTitleAsync(this);
                Console.WriteLine("退出成功");
            });

        }

        /// <summary>
        /// 预览回调函数
        /// </summary>
        /// <param name="Media_Type"></param>
        /// <param name="pdata"></param>
        /// <param name="size"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="arg"></param>
        /// <returns></returns>
        public UInt32 Nori_Xvision_VideoCallback(UInt32 Media_Type, IntPtr pdata, Int32 size, Int32 width, Int32 height, IntPtr arg)
        {
            // Called by the library for each frame on its own thread; arg carries the device index
            // given when the callback was registered.
            UInt32 Dev_Index = (UInt32)arg.ToInt32();
            UInt32 Nori_ret = 0;

            // Manual exposure with shutter 10000 is applied only on the first callback of the
            // whole run. Manual_Exposure_Set is never reset, so later modes start from whatever
            // shutter the previous mode left behind.
            if (!Manual_Exposure_Set)
            {
                Manual_Exposure_Set = true;
                Nori_ret|=Nori_Xvision_SetCameraTerminalControl(Dev_Index, tagCameraControlProperty.CameraControl_Exposure, 0, 2);
                Nori_ret |= Nori_Xvision_SetSensorShutter(Dev_Index, 10000);                            //手动曝光1次
                Console.WriteLine("手动曝光一次 Nori_ret =  {0}", Nori_ret);
            }

            Console.WriteLine("Media_Type = {0:X}", Media_Type);
            // Only frames tagged YUY2 drive exposure, tables and preview; the other listed types
            // and unknown types do nothing here.
            switch (Media_Type)
            {
                //MJPG
                case 0x47504A4D:
                    break;
                //YUY2: direct refresh frame to UI; RGB24
                case 0x32595559:
                    int N = 3;
                    // Example: 1920 x 1080 x 3 = 6,220,800 bytes.
                    int DataSize = width * height * N;
                    if (Frame_Buffer == null || Frame_Buffer.Length != DataSize)
                    {
                        Frame_Buffer = new byte[DataSize];
                    }
                    GCHandle handle = GCHandle.Alloc(Frame_Buffer, GCHandleType.Pinned);
                    IntPtr frame = handle.AddrOfPinnedObject();

                    UInt32 Black_Level = 0;
                    SENSOR_RAW_INFO SensorRawInfo = new SENSOR_RAW_INFO();
                    Nori_ret |= Nori_Xvision_GetSensorRawInfo(Dev_Index, ref SensorRawInfo);                //获取Sensor 通道模式
                    Nori_ret |= Nori_Xvision_Read_ISP_Register32(Dev_Index, 0x9001a6a4, ref Black_Level);   //获取黑电平
                    // Converts the raw frame to BGR24 in Frame_Buffer, dividing the black level by
                    // 4 as Nori_Xvision_LSC_Operation does.
                    Nori_Xvision_RawToBGR24(pdata, (UInt32)width, (UInt32)height,frame, SensorRawInfo, Black_Level / 4);

                    handle.Free(); // 释放内存
                    UInt32 pValue = 0;
                    Nori_ret |= Nori_Xvision_GetSensorShutter(Dev_Index, ref pValue);                                                               //获取设置曝光值
                    // This brightness value of the raw frame decides whether the shutter is
                    // changed or the tables are computed.
                    var Yvalue = PRINEBEX_Camera_LSC_Get_Yval(pdata, (UInt32)width, (UInt32)height, SensorRawInfo.raw_depth);                           //获取曝光度值
                    // Both bounds are exclusive, so 400 and 700 themselves count as out of range.
                    if (Yvalue < 700 && Yvalue > 400)
                    {
                        // Only the first in-range frame computes tables; later frames that arrive
                        // before the stream stops are only drawn.
                        if (IS_flowing)
                        {
                            Nori_ret |= Nori_Xvision_LSC_Operation(Dev_Index, pdata, (UInt32)width, (UInt32)height);                                //启动逻辑
                            IS_LSC_Done = true;
                            IS_flowing = false;
                            Console.WriteLine("亮度条件满足,不再调节");
                        }
                    }
                    else
                    {
                        UInt32 Set_Yvalue = 0;
                        // A shutter read of 0 is treated as 10000, the value set on the first
                        // callback.
                        if(pValue==0) pValue = 10000;
                        // Up x2, down x2/3: a linear response then reaches the range instead of
                        // swinging between two values such as 380 and 760.
                        if (Yvalue >= 700)
                        {
                            // Example: shutter 9000 with Y 800 gives 6000; shutter 9000 with Y 300
                            // gives 18000.
                            Set_Yvalue = pValue * 2 / 3;
                        }
                        else if (Yvalue <= 400)
                        {
                            Set_Yvalue = pValue * 2;
                        }
                        // A limit hit is a product of 2147483647 or more, such as 0x40000000 * 2,
                        // or one that drops to 0, such as 1 * 2 / 3. The shutter is then set to 0,
                        // and a read-back of 0 restarts from 10000.
                        if (Set_Yvalue >= 2147483647 || Set_Yvalue == 0)
                        {
                            if (IS_flowing)
                            {
                                // Max_Count is tested before it is incremented. Limit hits 1 to 3
                                // only count up, and the fourth hit clears IS_flowing without
                                // computing LSC tables for this mode, so none are written.
                                if (Max_Count >= 3) 
                                {
                                    AddLog(string.Format("亮度条件不满足 {0} x {1}", width, height));
                                    IS_flowing = false;
                                }
                            }
                            Set_Yvalue = 0;
                            Max_Count++;
                        }
                        Nori_ret |= Nori_Xvision_SetSensorShutter(Dev_Index, Set_Yvalue);
                        // Example: at 30 fps Frame_Delay is 34, so the callback waits 68 ms before
                        // it returns.
                        Thread.Sleep(Frame_Delay * 2);
                        Console.WriteLine("Nori_ret = {0} pValue = {1}  Yval = {2}  Set_Yvalue = {3}", Nori_ret, pValue, Yvalue, Set_Yvalue);
                    }
                    
                    // 切到 UI 线程
                    Speedy.Delegate_UI_Thread_async_Updates(this.Dispatcher, DispatcherPriority.Render, () =>
                    {
                        if (Frame_bitmap == null || Frame_bitmap.PixelWidth != width || Frame_bitmap.PixelHeight != height)
                        {
                            Frame_bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr24, null);
                            Src_VideoImage.Source = Frame_bitmap;
                        }
                        // The stride is width * 3 bytes, 5760 for a width of 1920.
                        Frame_bitmap.WritePixels(new Int32Rect(0, 0, width, height), Frame_Buffer, width * N, 0);
                    });

                    break;
                case 0x47504A4E:
                    break;
                case 0x3259555A:
                    break;
            }

            // Any failure reported by the library in this callback stops streaming and ends the
            // mode without writing its tables. The callback itself always returns 0.
            if (Nori_ret != 0)
            {
                Nori_Xvision_MessageBox("视频操作不支持!");
                Nori_Xvision_Video_Streaming_Operation(Cur_Dev_Index, false);
                IS_LSC_Done = false;
                IS_flowing = false;
            }

            return 0;
        }

        /// <summary>
        /// Shows the stored before-and-after frames for the chosen mode; the radio buttons map
        /// straight to slots 0 to 3.
        /// </summary>
        private void Mode_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton radio;
            if ((radio = sender as RadioButton) != null)
            {
                // No slots means no mode was listed, so there is nothing to show.
                if (Lsc_DataItem == null || Lsc_DataItem.Length == 0)
                {
                    return;
                }
                byte[] Src_Data = null;
                byte[] Des_Data = null;
                uint w = 0;
                uint h = 0;
                if (Mode0_Radio == radio)
                {
                    w = Lsc_DataItem[0].Video_Info.u_Width; h = Lsc_DataItem[0].Video_Info.u_Height;
                    Src_Data = Lsc_DataItem[0].Src_Image; Des_Data = Lsc_DataItem[0].Des_Image;
                    Console.WriteLine("Mode 0");
                    AddLog(string.Format("预览 {0}x{1} Mode 0 效果", w, h));
                }
                else if (Mode1_Radio == radio)
                {
                    w = Lsc_DataItem[1].Video_Info.u_Width; h = Lsc_DataItem[1].Video_Info.u_Height;
                    Src_Data = Lsc_DataItem[1].Src_Image; Des_Data = Lsc_DataItem[1].Des_Image;
                    Console.WriteLine("Mode 1");
                    AddLog(string.Format("预览 {0}x{1} Mode 1 效果", w, h));
                }
                else if (Mode2_Radio == radio)
                {
                    w = Lsc_DataItem[2].Video_Info.u_Width; h = Lsc_DataItem[2].Video_Info.u_Height;
                    Src_Data = Lsc_DataItem[2].Src_Image; Des_Data = Lsc_DataItem[2].Des_Image;
                    Console.WriteLine("Mode 2");
                    AddLog(string.Format("预览 {0}x{1} Mode 2 效果", w, h));
                }
                else if (Mode3_Radio == radio)
                {
                    w = Lsc_DataItem[3].Video_Info.u_Width; h = Lsc_DataItem[3].Video_Info.u_Height;
                    Src_Data = Lsc_DataItem[3].Src_Image; Des_Data = Lsc_DataItem[3].Des_Image;
                    Console.WriteLine("Mode 3");
                    AddLog(string.Format("预览 {0}x{1} Mode 3 效果", w, h));
                }
                // Both frames are needed; a mode missing either one only logs a message.
                if (Src_Data != null && Des_Data!=null)
                {
                    using (MemoryStream ms = new MemoryStream(Src_Data))
                    {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // OnLoad decodes the whole stream during EndInit, so the MemoryStream can
                        // be disposed right after.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = ms;
                        bitmap.EndInit();
                        bitmap.Freeze();
                        Src_VideoImage.Source = bitmap;
                    }

                    using (MemoryStream ms = new MemoryStream(Des_Data))
                    {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = ms;
                        bitmap.EndInit();
                        bitmap.Freeze();
                        Des_VideoImage.Source = bitmap;
                    }
                }
                else
                {
                    AddLog("图像为空");
                }
            }
        }

    }
}
