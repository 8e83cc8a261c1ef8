/*
 * Drives a pressure-sensitive signing pad through functions looked up by name in a native driver
 * Dll. It draws the pen strokes onto this borderless, topmost form and saves a screenshot of them
 * as an image when the form closes. Main_Load loads the Dll, checks and opens the device, reads
 * the axis ranges and maximum pressure, applies the XML config, places the form and starts a
 * background thread. That thread polls pen packets, scales them to form coordinates, draws
 * pressure-weighted lines and treats the first touch of a stroke on a button as a click of that
 * button.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Xml;

namespace SignApp
{
    public partial class Main : Form
    {
        #region private const

        /// <summary>
        /// Native driver Dll that Main_Load loads; the function pointers below are looked up in it
        /// by export name.
        /// </summary>
        private const string DRIVER_DLL_NAME = "VIEW_SIGN.dll";
        /// <summary>
        /// Joined to the application base directory in Main_Load to form m_config, which ReadConfig
        /// reads and the Ok and close handlers rewrite.
        /// </summary>
        private const string CONFIG_FILE_NAME = "sa_config.xml";
        /// <summary>
        /// Friendly monitor name that GetScreenInformation picks at once when more than one screen
        /// is attached.
        /// </summary>
        private const string SPECIFIED_MONITOR_NAME = "signotec 10.1";

        /// <summary>
        /// Paths under the Config root element; each node holds its setting in a Value attribute,
        /// and ReadConfig keeps the field default when a node is absent.
        /// </summary>
        private const string STR_NODE_PEN_WIDTH_MIN = "Config/PenWidthMin";
        private const string STR_NODE_PEN_WIDTH_MAX = "Config/PenWidthMax";
        private const string STR_NODE_BUTTON1_TEXT = "Config/Button1Text";
        private const string STR_NODE_BUTTON2_TEXT = "Config/Button2Text";
        private const string STR_NODE_BUTTON3_TEXT = "Config/Button3Text";
        private const string STR_NODE_BUTTON_HEIGHT = "Config/ButtonHeight";
        /// <summary>
        /// Read into m_iSignStatus by ReadConfig, and rewritten as 2 by button_Ok_Click and as 0 by
        /// button_close_Click.
        /// </summary>
        private const string STR_NODE_SIGN_STATUS = "Config/SignStatus";
        private const string STR_NODE_SIGN_LEFT = "Config/SignLeft";
        private const string STR_NODE_SIGN_TOP = "Config/SignTop";
        private const string STR_NODE_SIGN_WIDTH = "Config/SignWidth";
        private const string STR_NODE_SIGN_HEIGHT = "Config/SignHeight";
        private const string STR_NODE_SAVE_FILENAME = "Config/SaveFileName";
        private const string STR_NODE_SAVE_FILE_FORMAT = "Config/SaveFileFormat";
        private const string STR_NODE_SAVE_IMAGE_WIDTH = "Config/SaveImageWidth";
        private const string STR_NODE_SAVE_IMAGE_HEIGHT = "Config/SaveImageHeight";

        #endregion

        #region c# use struct instead of C++ class

        /// <summary>
        /// Minimum and maximum raw coordinate of one pad axis, written by the driver through
        /// tag_getAXIS; the drawing thread divides by axMax only.
        /// </summary>
        public struct AXIS
        {
            public int axMin;
            public int axMax;
        }

        /// <summary>
        /// One report from getPackets. X and Y arrive in raw pad units and the drawing thread
        /// overwrites them in place with form coordinates. A Press of 0 or less means the pen is
        /// up.
        /// </summary>
        private struct PACKETS
        {
            public int btn;
            public int X;
            public int Y;
            public int Press;
        }

        #endregion

        #region USB enum dwFlag

        /// <summary>
        /// Selectors passed as the first argument of the driver's getDeviceInfo export, which
        /// decides what that call writes to its output.
        /// </summary>
        private const int HW_GET_STATUS = 1;
        private const int HW_GET_AXIS_X = 2;
        private const int HW_GET_AXIS_Y = 3;
        private const int HW_GET_PRESSURE = 4;
        private const int HW_GET_VENDOR = 5;
        private const int HW_GET_PRODUCT = 6;
        private const int HW_GET_DRV_VER = 7;
        private const int HW_GET_VID_PID = 8;
        private const int HW_GET_DEVICE_UID = 9;
        private const int HW_GET_DEVICE_SERIAL = 10;

        /// <summary>
        /// Fallback ranges that Get_Resolution writes when the driver returns -1 for an axis query.
        /// </summary>
        private const int DEFAULT_AXIS_MIN_X = 0;
        private const int DEFAULT_AXIS_MAX_X = 43400;
        private const int DEFAULT_AXIS_MIN_Y = 0;
        private const int DEFAULT_AXIS_MAX_Y = 27200;

        /// <summary>
        /// Preset into m_iMaxPressure before the driver is asked, so it remains if the driver
        /// writes nothing.
        /// </summary>
        private const int DEFAULT_MAX_PRESSURE = 2048;

        #endregion

        #region function pointer delegates

        /// <summary>
        /// Signatures of the native exports. tag_getDevicestatus, tag_getAXIS and tag_getPressure
        /// all bind to the same getDeviceInfo export, each with a different output type.
        /// </summary>
        private delegate int tag_getDevicestatus(uint nIndex, ref bool lpOutput);
        private delegate int tag_getAXIS(uint nIndex, ref AXIS lpOutput);
        private delegate int tag_getPressure(uint nIndex, ref int lpOutput);
        private delegate int tag_openDevice();
        private delegate int tag_closeDevice();
        private delegate int tag_getPackets(ref PACKETS InPutReport);
        private delegate void tag_EnableLog(Int32 log_on);

        /// <summary>
        /// Bound in Main_Load; if any of these except func_enableLog comes back null, the form
        /// closes.
        /// </summary>
        private tag_getAXIS func_getAXIS;
        private tag_getPressure func_getPressure;
        private tag_getDevicestatus func_getDevicestatus;
        private tag_openDevice func_openDevice;
        private tag_closeDevice func_closeDevice;
        private tag_getPackets func_getPackets;
        private tag_EnableLog func_enableLog;

        #endregion

        #region member

        /// <summary>
        /// Handle from LoadLibrary; zero means nothing is loaded. Main_FormClosing frees it and
        /// resets it to zero.
        /// </summary>
        private IntPtr m_hModule;

        /// <summary>
        /// Set only after openDevice succeeds; on close it decides whether the thread is stopped,
        /// the device closed and the image saved.
        /// </summary>
        private volatile bool m_bDeviceOpened;
        /// <summary>
        /// Written by the UI thread and checked by the drawing thread on every loop; volatile so
        /// the change is seen without a lock.
        /// </summary>
        private volatile bool m_bExitThread;
        /// <summary>
        /// Set by the drawing thread when it draws ink and cleared by Clear and close;
        /// Main_FormClosing saves a screenshot only while it is true.
        /// </summary>
        private volatile bool m_bPenHasData;

        private string m_strSaveFilename = "C:\\Temp\\pen.png"; // NOT CAUSE EXCEPTION IF FILE EXISTS
        /// <summary>
        /// Height in pixels of the bottom button row; SetLocationSize sizes the buttons with it and
        /// GetScreenToPng cuts it off the capture.
        /// </summary>
        private int m_iButtonHeight = 50;

        /// <summary>
        /// Runs DrawingThread; it is started last in Main_Load and joined in Main_FormClosing.
        /// </summary>
        private Thread m_DrawingThread;

        /// <summary>
        /// Bounds of the screen chosen by GetScreenInformation. The form is placed at an offset
        /// from its corner, and pad coordinates are scaled to its size.
        /// </summary>
        private Rectangle m_TargetBounds = new Rectangle();

        private AXIS m_Axis_X;
        private AXIS m_Axis_Y;

        /// <summary>
        /// Divisor for the pen-width calculation; it starts at DEFAULT_MAX_PRESSURE in Main_Load.
        /// </summary>
        private int m_iMaxPressure;

        /// <summary>
        /// Defaults for settings ReadConfig can override. SignLeft and SignTop are offsets from the
        /// chosen screen's top-left corner, SignWidth and SignHeight give the form size, and
        /// SaveImage sets the size the capture is scaled to.
        /// </summary>
        private int m_iPenWidthMin = 1;
        private int m_iPenWidthMax = 10;
        private int m_iSignStatus = 1;
        private int m_iSignLeft = 480;
        private int m_iSignTop = 450;
        private int m_iSignWidth = 800;
        private int m_iSignHeight = 350;
        private string m_strSaveFileFormat = "png";
        private int m_iSaveImageWidth = 800;
        private int m_iSaveImageHeight = 350;
        #endregion

        /// <summary>
        /// Full config path, set at the start of Main_Load; empty until then.
        /// </summary>
        private string m_config = "";


        public Main()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chooses the screen that shows the form. With one screen, the primary screen is used.
        /// With several, the first screen whose friendly name equals SPECIFIED_MONITOR_NAME wins at
        /// once; otherwise the screen with the largest left edge is kept. Example: two screens at X
        /// 0 and X 1920 with no name match give the one at 1920.
        /// </summary>
        private void GetScreenInformation(ref Rectangle bounds)
        {
            Screen[] allScreens = Screen.AllScreens;

            // Called before the loop, which then asks ScreenInfoTools for the name at each screen
            // index.
            ScreenInfoTools.GetAllMonitorsFriendlyNames();

            if (allScreens.Length > 1)
            {
                int i = 0;

                // Starts below any real left edge, so the first screen without a name match always
                // replaces it.
                bounds.X = -999999999;

                foreach (Screen scr in allScreens)
                {
                    // The name is looked up by the same index i that the screen has in
                    // Screen.AllScreens.
                    if (ScreenInfoTools._Monitor_Name(i) == SPECIFIED_MONITOR_NAME)
                    {
                        bounds = scr.Bounds;
                        return;
                    }
                    else
                    {
                        if (bounds.X < scr.Bounds.X)
                        {
                            bounds = scr.Bounds;
                        }
                    }

                    i++;
                }
            }
            else
            {
                bounds = Screen.PrimaryScreen.Bounds;
            }
        }

        #region private rouine

        /// <summary>
        /// Loads m_config and overrides each setting whose node exists, taking its Value attribute.
        /// Any failure, such as a missing file, bad XML or a non-numeric Value, falls into the
        /// empty catch. Settings parsed before the failure keep their new values, and the rest keep
        /// their defaults. Example: PenWidthMin 0 and PenWidthMax 0 end up as 1 and 2.
        /// </summary>
        private void ReadConfig()
        {
            try
            {
                XmlDocument xml = new XmlDocument();
                // With no resolver, external DTDs and entities are not fetched while loading.
                xml.XmlResolver = null;
                xml.Load(m_config);

                XmlElement elem_pen_width_min = (XmlElement)xml.SelectSingleNode(STR_NODE_PEN_WIDTH_MIN);
                if (elem_pen_width_min != null)
                {
                    m_iPenWidthMin = int.Parse(elem_pen_width_min.GetAttribute("Value"));
                    if (m_iPenWidthMin <= 0)
                    {
                        m_iPenWidthMin = 1;
                    }
                }

                XmlElement elem_pen_width_max = (XmlElement)xml.SelectSingleNode(STR_NODE_PEN_WIDTH_MAX);
                if (elem_pen_width_max != null)
                {
                    m_iPenWidthMax = int.Parse(elem_pen_width_max.GetAttribute("Value"));
                    // Compared with the minimum read just above, so this must come after it; Max 3
                    // with Min 5 becomes 6.
                    if (m_iPenWidthMax <= m_iPenWidthMin)
                    {
                        m_iPenWidthMax = m_iPenWidthMin + 1;
                    }
                }

                XmlElement btn1_xml = (XmlElement)xml.SelectSingleNode(STR_NODE_BUTTON1_TEXT);
                if (btn1_xml != null)
                {
                    // Replaces the designer texts; SetLocationSize later changes only position,
                    // size and font, so these texts stay.
                    this.button_Clear.Text = btn1_xml.GetAttribute("Value");
                }

                XmlElement btn2_xml = (XmlElement)xml.SelectSingleNode(STR_NODE_BUTTON2_TEXT);
                if (btn2_xml != null)
                {
                    this.button_Ok.Text = btn2_xml.GetAttribute("Value");
                }

                XmlElement btn3_xml = (XmlElement)xml.SelectSingleNode(STR_NODE_BUTTON3_TEXT);
                if (btn3_xml != null)
                {
                    this.button_close.Text = btn3_xml.GetAttribute("Value");
                }

                XmlElement xml_buttonheight = (XmlElement)xml.SelectSingleNode(STR_NODE_BUTTON_HEIGHT);
                if (xml_buttonheight != null)
                {
                    m_iButtonHeight = int.Parse(xml_buttonheight.GetAttribute("Value"));
                }

                XmlElement xml_save_filename = (XmlElement)xml.SelectSingleNode(STR_NODE_SAVE_FILENAME);
                if (xml_save_filename != null)
                {
                    m_strSaveFilename = xml_save_filename.GetAttribute("Value");
                }

                XmlElement xml_sign_status = (XmlElement)xml.SelectSingleNode(STR_NODE_SIGN_STATUS);
                if (xml_sign_status != null)
                {
                    m_iSignStatus = int.Parse(xml_sign_status.GetAttribute("Value"));
                }

                XmlElement xml_sign_left = (XmlElement)xml.SelectSingleNode(STR_NODE_SIGN_LEFT);
                if (xml_sign_left != null)
                {
                    m_iSignLeft = int.Parse(xml_sign_left.GetAttribute("Value"));
                }

                XmlElement xml_sign_top = (XmlElement)xml.SelectSingleNode(STR_NODE_SIGN_TOP);
                if (xml_sign_top != null)
                {
                    m_iSignTop = int.Parse(xml_sign_top.GetAttribute("Value"));
                }

                XmlElement xml_sign_width = (XmlElement)xml.SelectSingleNode(STR_NODE_SIGN_WIDTH);
                if (xml_sign_width != null)
                {
                    m_iSignWidth = int.Parse(xml_sign_width.GetAttribute("Value"));
                }

                XmlElement xml_sign_height = (XmlElement)xml.SelectSingleNode(STR_NODE_SIGN_HEIGHT);
                if (xml_sign_height != null)
                {
                    m_iSignHeight = int.Parse(xml_sign_height.GetAttribute("Value"));
                }

                XmlElement xml_save_image_format = (XmlElement)xml.SelectSingleNode(STR_NODE_SAVE_FILE_FORMAT);
                if (xml_save_image_format != null)
                {
                    m_strSaveFileFormat = xml_save_image_format.GetAttribute("Value");
                }

                XmlElement xml_save_image_height = (XmlElement)xml.SelectSingleNode(STR_NODE_SAVE_IMAGE_HEIGHT);
                if (xml_save_image_height != null)
                {
                    m_iSaveImageHeight = int.Parse(xml_save_image_height.GetAttribute("Value"));
                }

                XmlElement xml_save_image_width = (XmlElement)xml.SelectSingleNode(STR_NODE_SAVE_IMAGE_WIDTH);
                if (xml_save_image_width != null)
                {
                    m_iSaveImageWidth = int.Parse(xml_save_image_width.GetAttribute("Value"));
                }


            }
            catch
            {
                // do nothing
            }
        }

        /// <summary>
        /// Places the form on the chosen screen at offset (SignLeft, SignTop) and sizes it to
        /// SignWidth by SignHeight. It lays out the three buttons in one bottom row, each one third
        /// of the form width, with a font size one fifth of the button height. Example: width 800
        /// and button height 50 give buttons 266 wide at x 0, 266 and 532, y 300, font size 10. The
        /// last two pixels on the right stay uncovered.
        /// </summary>
        private void SetLocationSize()
        {
            // let main form visible
            Opacity = 1;


            // Kept in a field because DrawingThread scales pad coordinates to this screen's size.
            GetScreenInformation(ref m_TargetBounds);

            Left = m_TargetBounds.Left + m_iSignLeft;
            Top = m_TargetBounds.Top + m_iSignTop;

            this.WindowState = FormWindowState.Normal;

            this.Width = m_iSignWidth;
            this.Height = m_iSignHeight;

            // 设置按钮组基础数据

            int iButtonWidth = this.Width / 3;

            int iButtonPointY = this.Height - m_iButtonHeight;

            // Order from left to right is close, clear, ok, replacing the designer's positions.
            button_close.Location = new System.Drawing.Point(0, iButtonPointY);
            button_close.Size = new System.Drawing.Size(iButtonWidth, m_iButtonHeight);
            button_close.Font = new Font("PMingLiU", m_iButtonHeight / 5);

            button_Clear.Location = new System.Drawing.Point(iButtonWidth, iButtonPointY);
            button_Clear.Size = new System.Drawing.Size(iButtonWidth, m_iButtonHeight);
            button_Clear.Font = new Font("PMingLiU", m_iButtonHeight / 5);

            button_Ok.Location = new System.Drawing.Point(iButtonWidth * 2, iButtonPointY);
            button_Ok.Size = new System.Drawing.Size(iButtonWidth, m_iButtonHeight);
            button_Ok.Font = new Font("PMingLiU", m_iButtonHeight / 5);
        }

        /// <summary>
        /// Captures the screen area under the form, minus the button row, so the image holds
        /// whatever is shown there. The format comes from m_strSaveFileFormat: "bmp" or "BMP" gives
        /// Bmp, "jpg" or "JPG" gives Jpeg, and any other value, including "Jpg", gives Png. The
        /// capture is scaled to SaveImageWidth by SaveImageHeight and saved to m_strSaveFilename.
        /// Exceptions are swallowed, so closing goes on even if the file cannot be written.
        /// </summary>
        private void GetScreenToPng()
        {
            try
            {
                Rectangle targetBounds = this.Bounds;
                // Example: an 800 by 350 form with buttons 50 high captures 800 by 300.
                targetBounds.Height -= m_iButtonHeight; // 空出按钮的位置

                // 不然截取到窗体背景色
                Opacity = 1;

                using (Bitmap bmp = new Bitmap(targetBounds.Width, targetBounds.Height))
                {
                    ImageFormat format;

                    format = ImageFormat.Png;
                    if ("bmp" == m_strSaveFileFormat
                        || "BMP" == m_strSaveFileFormat)
                    {
                        format = ImageFormat.Bmp;
                    }
                    if ("jpg" == m_strSaveFileFormat
                        || "JPG" == m_strSaveFileFormat)
                    {
                        format = ImageFormat.Jpeg;
                    }

                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        // Uses screen coordinates: the form's top-left corner is copied to point
                        // (0,0) of the bitmap.
                        g.CopyFromScreen(targetBounds.Location, Point.Empty, targetBounds.Size);

                        // The form's background goes and the black ink stays. BMP and JPEG keep no
                        // transparency and would turn it black, so only a PNG gets one.
                        if (format.Equals(ImageFormat.Png))
                        {
                            bmp.MakeTransparent(BackColor);
                        }
                    }

                    // This constructor resamples to the given size and does not keep the aspect
                    // ratio; the default 800 by 300 capture is stretched to 800 by 350.
                    Bitmap copybmp = new Bitmap(bmp, m_iSaveImageWidth, m_iSaveImageHeight);
                    copybmp.Save(m_strSaveFilename, format);
                    copybmp.Dispose();
                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Asks the driver for one axis range. Only a result of -1 writes the default range, using
        /// the X defaults when dir is HW_GET_AXIS_X and the Y defaults for any other selector. The
        /// driver's result is returned unchanged.
        /// </summary>
        private int Get_Resolution(uint dir, ref AXIS axis)
        {
            int iRes = func_getAXIS(dir, ref axis);

            if (iRes == -1)
            {
                if (dir == HW_GET_AXIS_X)
                {
                    axis.axMin = DEFAULT_AXIS_MIN_X;
                    axis.axMax = DEFAULT_AXIS_MAX_X;
                }
                else
                {
                    axis.axMin = DEFAULT_AXIS_MIN_Y;
                    axis.axMax = DEFAULT_AXIS_MAX_Y;
                }
            }

            return iRes;
        }

        /// <summary>
        /// Same shape as the button Click handlers, so they can be passed to ThreadClickButton.
        /// </summary>
        private delegate void BUTTON_CLICK(object sender, EventArgs e);

        /// <summary>
        /// Runs a click handler on the UI thread, passing a null sender and null arguments, which
        /// the handlers here do not read. If called from the UI thread, the handler is called
        /// directly.
        /// </summary>
        private void ThreadClickButton(BUTTON_CLICK click_fun)
        {
            if(this.InvokeRequired)
            {
                // Blocks the drawing thread until the handler has finished on the UI thread.
                this.Invoke(click_fun, new object[] { null, null });
            }  
            else
            {
                click_fun(null, null);
            }
        }

        /// <summary>
        /// Polls the driver until m_bExitThread is set or getPackets returns -1. Each report with a
        /// positive result is mapped from pad units to form coordinates. While pressure is
        /// positive, the point enters a four-point window that is drawn with a pen whose width
        /// grows with pressure. The first pressed point of each stroke is hit-tested against the
        /// buttons: Clear keeps the thread running, while Ok and close end it after their handler
        /// returns.
        /// </summary>
        public void DrawingThread()
        {
            Point[] penPOINT = new Point[4];
            bool first = true;
            // Taken once, after SetLocationSize has laid the buttons out; later layout changes are
            // not seen.
            Rectangle clear_button_rect = new Rectangle(button_Clear.Location, button_Clear.Size);
            Rectangle ok_button_rect = new Rectangle(button_Ok.Location, button_Ok.Size);
            Rectangle close_button_rect = new Rectangle(button_close.Location, button_close.Size);
            PACKETS c_packets = new PACKETS();

            // Draws straight onto the form surface, so a Refresh repaints the background and
            // erases the ink; for the same reason the saved image is taken from the screen.
            Graphics g = CreateGraphics();

            while (!m_bExitThread)
            {
                // 获取坐标
                int iRes = func_getPackets(ref c_packets);

                // Other non-positive results mean no data, and the loop polls again at once; the
                // exit flag is checked again so a report arriving during shutdown is not drawn.
                if (iRes > 0 && !m_bExitThread)
                {
                    int x, y;
                    // On a landscape screen the pad axes map directly: with width 1920 and axMax
                    // 43400, raw X 21700 gives x 960. On a portrait screen the axes are swapped
                    // and pad Y is reversed: raw Y 0 gives x equal to the full screen width.
                    if (m_TargetBounds.Width > m_TargetBounds.Height)
                    {
                        x = c_packets.X * m_TargetBounds.Width / m_Axis_X.axMax;
                        y = c_packets.Y * m_TargetBounds.Height / m_Axis_Y.axMax;
                    }
                    else
                    {
                        x = m_TargetBounds.Width - (c_packets.Y * m_TargetBounds.Width / m_Axis_Y.axMax);
                        y = c_packets.X * m_TargetBounds.Height / m_Axis_X.axMax;
                    }

                    // Moves from screen-relative to form-relative coordinates; the form has no
                    // border, so its client origin is its position. Example: x 960 with SignLeft
                    // 480 gives 480.
                    c_packets.X = x - m_iSignLeft;
                    c_packets.Y = y - m_iSignTop;
                    

                    if (c_packets.Press > 0)
                    {
                        if (first)
                        {
                            first = false;

                            // Seeding all four points with the first point makes the first draw
                            // start here instead of at a point left over from the last stroke.
                            penPOINT[0].X = penPOINT[1].X = penPOINT[2].X = penPOINT[3].X = c_packets.X;
                            penPOINT[0].Y = penPOINT[1].Y = penPOINT[2].Y = penPOINT[3].Y = c_packets.Y;

                            // A stroke that starts on a button acts as a tap. After Clear, the
                            // point is still drawn; Ok and close return, so the thread ends.
                            if (clear_button_rect.Contains(c_packets.X, c_packets.Y))
                            {
                                ThreadClickButton(button_Clear_Click);
                            }

                            if (ok_button_rect.Contains(c_packets.X, c_packets.Y))
                            {
                                ThreadClickButton(button_Ok_Click);
                                return;
                            }

                            if (close_button_rect.Contains(c_packets.X, c_packets.Y))
                            {
                                ThreadClickButton(button_close_Click);
                                return;
                            }
                        }

                        // Drops the oldest point and appends the newest, so consecutive draws
                        // overlap and the stroke stays joined.
                        penPOINT[0] = penPOINT[1];
                        penPOINT[1] = penPOINT[2];
                        penPOINT[2] = penPOINT[3];
                        penPOINT[3].X = c_packets.X;
                        penPOINT[3].Y = c_packets.Y;

                        // Integer arithmetic: Press 1024 with widths 1 to 10 and max 2048 gives
                        // 1024*9/2048 + 1 = 5. Pressure at the maximum gives the maximum width.
                        int penWidth = c_packets.Press * (m_iPenWidthMax - m_iPenWidthMin) / m_iMaxPressure + m_iPenWidthMin;

                        Pen pen = new Pen(Color.Black, penWidth);
                        g.DrawLines(pen, penPOINT);

                        g.DrawLine(pen, penPOINT[0], penPOINT[1]);
                        g.DrawLine(pen, penPOINT[1], penPOINT[2]);
                        g.DrawLine(pen, penPOINT[2], penPOINT[3]);
                        pen.Dispose();

                        // Tells Main_FormClosing there is ink to save.
                        m_bPenHasData = true;
                    }
                    else
                    {
                        // press <= 0
                        if (false == first)
                        {
                            // The pen is up, so the next pressed point starts a new stroke and is
                            // hit-tested against the buttons again.
                            first = true;
                        }
                    }
                }
                else if (iRes == -1)
                {
                    // Polling stops and no more ink is drawn, but the form stays open.
                    break;
                }
            }
        }

        #endregion

        #region form on event

        /// <summary>
        /// Runs in a fixed order: load the Dll, bind the exports, check the status, open the
        /// device, read pressure and axes, read the config, lay out the form, start the thread.
        /// Each failure shows a message, closes the form and returns. ReadConfig must come before
        /// SetLocationSize, which uses the config values. Both must run before the thread starts,
        /// because the thread copies the button rectangles and reads m_TargetBounds.
        /// </summary>
        private void Main_Load(object sender, EventArgs e)
        {
            m_config = AppDomain.CurrentDomain.BaseDirectory + "\\" + CONFIG_FILE_NAME;
            try
            {
                //加载Dll，获取Module句柄
                m_hModule = DLLWrapper.LoadLibrary(DRIVER_DLL_NAME);

                //加载返回0则没有加载成功
                if (m_hModule == IntPtr.Zero)
                {
                    MessageBox.Show("加载失败, " + DLLWrapper.GetLastError().ToString());
                    this.Close();
                    this.Dispose();
                    return;
                }

                //获取函数指针
                func_getDevicestatus = (tag_getDevicestatus)DLLWrapper.GetFunctionAddress(
                    m_hModule, "getDeviceInfo", typeof(tag_getDevicestatus));

                func_getAXIS = (tag_getAXIS)DLLWrapper.GetFunctionAddress(
                    m_hModule, "getDeviceInfo", typeof(tag_getAXIS));

                func_getPressure = (tag_getPressure)DLLWrapper.GetFunctionAddress(
                    m_hModule, "getDeviceInfo", typeof(tag_getPressure));

                func_openDevice = (tag_openDevice)DLLWrapper.GetFunctionAddress(
                    m_hModule, "openDevice", typeof(tag_openDevice));

                func_closeDevice = (tag_closeDevice)DLLWrapper.GetFunctionAddress(
                    m_hModule, "closeDevice", typeof(tag_closeDevice));

                func_getPackets = (tag_getPackets)DLLWrapper.GetFunctionAddress(
                    m_hModule, "getPackets", typeof(tag_getPackets));

                func_enableLog = (tag_EnableLog)DLLWrapper.GetFunctionAddress(
                    m_hModule, "EnableLog", typeof(tag_EnableLog));

                // 如果一个回调为空，都代表获取函数失败
                if ((null == func_getDevicestatus)
                    || (null == func_getAXIS)
                    || (null == func_getPressure)
                    || (null == func_openDevice)
                    || (null == func_closeDevice)
                    || (null == func_getPackets))
                {
                    MessageBox.Show("函数不存在");
                    this.Close();
                    this.Dispose();
                    return;
                }

                //尝试获取设备信息
                bool bConnected = false;
                // A zero result and a false flag both count as no device.
                int iRes = func_getDevicestatus(HW_GET_STATUS, ref bConnected);
                if ((iRes == 0) | !bConnected)
                {
                    MessageBox.Show("无设备");
                    this.Close();
                    this.Dispose();
                    return;
                }

                //打开设备
                iRes = func_openDevice();
                // openDevice reports success as 0, while a zero result from getDeviceInfo means
                // failure.
                if (iRes != 0)
                {
                    MessageBox.Show("无法开启设备");
                    this.Close();
                    this.Dispose();
                    return;
                }
                m_bDeviceOpened = true;

                m_iMaxPressure = DEFAULT_MAX_PRESSURE;
                // The result is not checked; the preset default remains unless the driver writes a
                // value.
                func_getPressure(HW_GET_PRESSURE, ref m_iMaxPressure);

                //获取坐标系的范围

                Get_Resolution(HW_GET_AXIS_X, ref m_Axis_X);
                Get_Resolution(HW_GET_AXIS_Y, ref m_Axis_Y);

                // 从配置文件获取数据
                ReadConfig();

                // 设置签名屏的大小及位置
                SetLocationSize();

                //启动滑笔报点线程

                m_bExitThread = false;
                // The thread is not marked as background; Main_FormClosing ends the process with
                // Environment.Exit.
                m_DrawingThread = new Thread(DrawingThread);
                m_DrawingThread.Start();

            }
            catch 
            {
                // Any exception in the steps above, such as one thrown by a driver call, lands
                // here.
                MessageBox.Show("无法开启程序");
                this.Close();
                this.Dispose();
                return;
            }

        }

        /// <summary>
        /// The device is closed before the capture, and the capture is taken while the form is
        /// still on screen, before it is disposed. Then the Dll is freed, the form is disposed and
        /// Environment.Exit ends the whole process with the current exit code.
        /// </summary>
        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            //关闭线程和设备
            if (m_bDeviceOpened)
            {
                // The drawing thread sees the flag on its next loop, and is waited for so that it
                // has left the driver before the device closes and the Dll is freed. When the
                // thread itself tapped Ok or close, it waits in Invoke for this handler, so the wait
                // ends at the timeout instead.
                m_bExitThread = true;
                if (m_DrawingThread != null)
                {
                    m_DrawingThread.Join(100);
                }
                // Cleared first, so a repeated closing event skips this block.
                m_bDeviceOpened = false;
                func_closeDevice();
                // Clear and close reset the flag, so a capture is saved only after ink has been
                // drawn since the last Clear, for example by tapping Ok.
                if (m_bPenHasData)
                {
                    GetScreenToPng();
                    m_bPenHasData = false;
                }
            }

            //回收Dll资源
            if (m_hModule != IntPtr.Zero)
            {
                DLLWrapper.FreeLibrary(m_hModule);
                m_hModule = IntPtr.Zero;
            }

            this.Dispose();

            System.Environment.Exit(Environment.ExitCode);
        }

        /// <summary>
        /// Refresh repaints the form with its background, which removes the ink drawn by the
        /// thread; the flag is cleared so no image is saved unless new ink is drawn.
        /// </summary>
        private void button_Clear_Click(object sender, EventArgs e)
        {
            m_bPenHasData = false;
            this.Refresh(); // 让屏幕变白
        }

        /// <summary>
        /// Writes SignStatus 2 to the config file, then closes. m_bPenHasData is left set, so
        /// Main_FormClosing saves the capture. Exceptions are swallowed and the form closes in
        /// every case; if the file is missing, the message and the path are both shown.
        /// </summary>
        private void button_Ok_Click(object sender, EventArgs e)
        {
            //关闭进程
            try
            {
                XmlDocument xml = new XmlDocument();
                xml.XmlResolver = null;
                if(File.Exists(m_config))
                {
                    xml.Load(m_config);
                    XmlElement elem_sign_status = (XmlElement)xml.SelectSingleNode(STR_NODE_SIGN_STATUS);
                    if (elem_sign_status != null)
                    {
                        elem_sign_status.SetAttribute("Value", "2");
                        // Rewrites the whole document to the same path.
                        xml.Save(m_config);
                    }
                    else
                    {
                        MessageBox.Show("签名屏写入状态失败!");
                    }
                }
                else
                {
                    MessageBox.Show("签名屏配置文件无法打开!");
                    MessageBox.Show(m_config);
                }


            }
            catch
            {
            }
            this.Close();
        }

        /// <summary>
        /// Writes SignStatus 0, erases the ink and closes. It also runs on Escape, because this
        /// button is the form's CancelButton.
        /// </summary>
        private void button_close_Click(object sender, EventArgs e)
        {
            try
            {
                XmlDocument xml = new XmlDocument();
                xml.XmlResolver = null;
                if (File.Exists(m_config))
                {
                    xml.Load(m_config);
                    XmlElement elem_sign_status = (XmlElement)xml.SelectSingleNode(STR_NODE_SIGN_STATUS);
                    if (elem_sign_status != null)
                    {
                        elem_sign_status.SetAttribute("Value", "0");
                        xml.Save(m_config);
                    }
                    else
                    {
                        MessageBox.Show("签名屏写入状态失败!");
                    }
                }
                else
                {
                    MessageBox.Show("签名屏配置文件无法打开!");
                }
            }
            catch
            {
                MessageBox.Show("签名屏配置文件有异常1111!");
            }
            // Cleared before Close, so Main_FormClosing saves no image.
            m_bPenHasData = false;
            this.Refresh();

            this.Close();
        }

        #endregion

    }
}
