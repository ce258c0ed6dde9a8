using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LogisticalApp
{
    class Resolution
    {
        

        /// <summary>
        /// Attempt to change the resolution of passed in screen
        /// </summary>
        /// <param name="screen"></param>
        /// <param name="PelsWidth"></param>
        /// <param name="PelsHeight"></param>
        /// <returns>bool</returns>
        public bool ChangeResolution(Screen screen, int PelsWidth, int PelsHeight)
        {
            DEVMODE dm = new DEVMODE();
            // dmSize must hold the struct size before the Win32 calls so they know which DEVMODE
            // layout is passed.
            dm.dmSize = (short)Marshal.SizeOf(dm);

            // Starts from the active mode of the given screen, so only width and height change and
            // depth, frequency and the other fields are kept.
            User32.EnumDisplaySettings(screen.DeviceName, User32.ENUM_CURRENT_SETTINGS, ref dm);

            dm.dmPelsWidth = PelsWidth;
            dm.dmPelsHeight = PelsHeight;

            // CDS_TEST checks the mode without applying it; only a Failed result stops here, and
            // any other code goes on to the real change.
            ChangeDisplaySettingsFlags flags = ChangeDisplaySettingsFlags.CDS_TEST;
            DISP_CHANGE iRet = User32.ChangeDisplaySettingsEx(screen.DeviceName, ref dm, IntPtr.Zero, flags, IntPtr.Zero);

            if (iRet == DISP_CHANGE.Failed)
            {
                return false;
            }
            else
            {
                // CDS_UPDATEREGISTRY applies the mode and also stores it in the registry, so it
                // stays after the app exits.
                flags = ChangeDisplaySettingsFlags.CDS_UPDATEREGISTRY;
                iRet = User32.ChangeDisplaySettingsEx(screen.DeviceName, ref dm, IntPtr.Zero, flags, IntPtr.Zero);

                switch (iRet)
                {
                    case DISP_CHANGE.Successful:
                        {
                            return true;
                        }
                    // Restart means the mode was stored but needs a reboot to take effect; it is
                    // still reported as success.
                    case DISP_CHANGE.Restart:
                        {
                            return true;
                        }
                    default:
                        {
                            return false;
                        }
                }
            }
        }

        /// <summary>
        /// Returns the current display resolution
        /// </summary>
        /// <param name="screen"></param>
        /// <returns>DEVMODE</returns>
        public DEVMODE GetCurrentResolution(Screen screen)
        {
            DEVMODE dm = new DEVMODE();
            dm.dmSize = (short)Marshal.SizeOf(dm);
            // Reads the active mode of the given screen.
            User32.EnumDisplaySettings(screen.DeviceName, User32.ENUM_CURRENT_SETTINGS, ref dm);
            return dm;
        }

        /// <summary>
        /// List all resolutions for the supplied screen
        /// </summary>
        /// <param name="screen"></param>
        /// <returns>List of resolutionDimensions</returns>
        public List<ResolutionsDimensions> ListResolutions(Screen screen)
        {
            DEVMODE dm = new DEVMODE();
            dm.dmSize = (short)Marshal.SizeOf(dm);

            // Mode numbers start at 0 and rise until EnumDisplaySettings returns false, which ends
            // the list; if the first call fails the list is empty.
            int i = 0;
            List<ResolutionsDimensions> resolutions = new List<ResolutionsDimensions>();

            // The same dm is overwritten by each call, and its values are copied into a new entry.
            while (User32.EnumDisplaySettings(screen.DeviceName, i, ref dm))
            {

                resolutions.Add(new ResolutionsDimensions()
                {
                    PelsWidth = dm.dmPelsWidth,
                    PelsHeight = dm.dmPelsHeight,
                    BitsPerPel = dm.dmBitsPerPel,
                    DisplayFrequency = dm.dmDisplayFrequency
                });

                i++;
            }

            return resolutions;
        }
    }

    /// <summary>
    /// One entry per display mode, so the same width and height can appear several times with a
    /// different depth or frequency.
    /// </summary>
    public class ResolutionsDimensions
    {
        public int PelsWidth { get; set; }
        public int PelsHeight { get; set; }
        public Int16 BitsPerPel { get; set; }
        public int DisplayFrequency { get; set; }
    }

    class User32
    {
        /// <summary>
        /// Passed as the mode number, this asks for the active mode instead of an indexed one.
        /// </summary>
        public const int ENUM_CURRENT_SETTINGS = -1;
        public const int CDS_UPDATEREGISTRY = 0x01;
        public const int CDS_TEST = 0x02;

        public const int DISP_CHANGE_SUCCESSFUL = 0;
        public const int DISP_CHANGE_RESTART = 1;
        public const int DISP_CHANGE_FAILED = -1;

        [DllImport("user32.dll")]
        public static extern bool EnumDisplaySettings(string lpszDeviceName, int iModeNum, ref DEVMODE lpDevMode);

        [DllImport("user32.dll")]
        public static extern DISP_CHANGE ChangeDisplaySettingsEx(string lpszDeviceName, ref DEVMODE lpDevMode, IntPtr hwnd, ChangeDisplaySettingsFlags dwflags, IntPtr lParam);
    }

    /// <summary>
    /// The Win32 DEVMODE structure, ANSI. dmBitsPerPel is read as the low word of its DWORD, and
    /// the padding after it keeps dmPelsWidth at its Win32 offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmFormName;
        public short dmLogPixels;
        public short dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }

    /// <summary>
    /// Results of ChangeDisplaySettingsEx, with Win32's values.
    /// </summary>
    public enum DISP_CHANGE : int
    {
        Successful = User32.DISP_CHANGE_SUCCESSFUL,
        Restart = User32.DISP_CHANGE_RESTART,
        Failed = User32.DISP_CHANGE_FAILED,
        BadMode = -2,
        NotUpdated = -3,
        BadFlags = -4,
        BadParam = -5,
        BadDualView = -6
    }

    /// <summary>
    /// Flags of ChangeDisplaySettingsEx, with Win32's values.
    /// </summary>
    [Flags]
    public enum ChangeDisplaySettingsFlags : uint
    {
        CDS_UPDATEREGISTRY = User32.CDS_UPDATEREGISTRY,
        CDS_TEST = User32.CDS_TEST
    }
}
