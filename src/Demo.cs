using System;

namespace PG_411_Configurator
{
    /// <summary>
    /// Данные демо режима
    /// </summary>
    public class Demo
    {
        /// <summary>
        /// Samples the worker replays in a cycle: concentration in tenths of ppm, ADC, and
        /// temperature in hundredths of a degree.
        /// </summary>
        public short[] conc = new short[512];
        public short[] acpTek = new short[512];
        public short[] temperature = new short[512];

        public uint device_number = 411001;
        public string[] version = new string[3] { "v.01.02", "v.01.05", "v.04.07" };
        public DateTime dateTime = new DateTime(2024, 3, 15, 10, 30, 0);
        public string ed_izm = "ppm";
        /// <summary>
        /// CO from MainWindow.listGas, with its molar mass below.
        /// </summary>
        public string formula = "CO";
        public string molar = "28,01";
        /// <summary>
        /// Zero and span ADC points.
        /// </summary>
        public short[] acp = new short[2] { 1020, 3850 };
        /// <summary>
        /// Rising thresholds in ppm for a range of 200 ppm; the dead zone stays under 5 % of it
        /// and the calibration concentration within 25 to 75 %.
        /// </summary>
        public string[] porogs = new string[3] { "20", "50", "100" };
        public string conc_calib = "100";
        public string dead_zone = "5";
        public double voltage = 3.6;
        public ushort day_pover = 180;
        public ushort password = 1234;
        public ushort period_archive = 60;
        public string hysteresis = "2";

        public short[] tempetatures = new short[8] { -40, -20, 0, 10, 20, 30, 40, 50 };
        public ushort[] coef = new ushort[8] { 930, 960, 985, 995, 1000, 1008, 1020, 1035 };
        public ushort[] linear = new ushort[8] { 0, 50, 100, 150, 200, 300, 400, 500 };
        public ushort[] coefLinear = new ushort[8] { 1000, 1000, 1002, 1005, 1010, 1015, 1020, 1030 };

        public Demo()
        {
            // A slow rise above threshold 1 and back, over a gently drifting room temperature.
            for (int i = 0; i < conc.Length; i++)
            {
                conc[i] = (short)(120 + 110 * Math.Sin(2 * Math.PI * i / conc.Length));
                temperature[i] = (short)(2300 + 150 * Math.Sin(2 * Math.PI * i / temperature.Length + 1));
            }
        }
    }
}
