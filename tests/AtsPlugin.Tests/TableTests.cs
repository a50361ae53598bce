/*
 * Checks CURRENT_SET's table helpers and the CInvCurrent inverter settings built on them:
 * straight-line interpolation between points, CSV columns read into point lists, and Notch.txt
 * with the params and CSV files it names, both the copy beside the dll and a version full of
 * comments and stray whitespace.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace AtsPlugin.Tests
{
    public class TableTests
    {
        [Fact]
        public void InterpolationDrawsStraightLinesAndHoldsTheEndValues()
        {
            List<CURRENT_SET> points = new List<CURRENT_SET> { new CURRENT_SET(0f, 0f), new CURRENT_SET(10f, 100f), new CURRENT_SET(20f, 50f) };
            // Between (0,0), (10,100) and (20,50), 5 lies halfway up the first segment, giving 50,
            // and 15 halfway down the second, giving 75. -5 and 30 lie outside and take the first
            // and last values, 0 and 50.
            Assert.Equal(new[] { 0f, 50f, 100f, 75f, 50f }, new[] { -5f, 5f, 10f, 15f, 30f }.Select(x => CURRENT_SET.interpolation(x, points)));
            CURRENT_SET line = CURRENT_SET.linear(10f, 100f, 20f, 50f);
            // The line through (10,100) and (20,50) has slope (50 − 100) / (20 − 10) = −5 and,
            // since 100 = −5 × 10 + b, intercept 150.
            Assert.Equal(new[] { -5f, 150f }, new[] { line.first, line.second });
        }

        [Fact]
        public void CsvTablesSkipCellsThatAreNotNumbersAndAreReplacedWhenLoadedAgain()
        {
            string file = Path.GetTempFileName();
            // The header, the comment line and the x cell add no points, so column 1 gives (0,1)
            // and (10,3), and column 2 gives only (0,2).
            File.WriteAllText(file, "Speed,A,B\n0,1,2\n; comment\n10,3,x\n");
            try
            {
                List<List<CURRENT_SET>> tables = new List<List<CURRENT_SET>>();
                List<CURRENT_SET> table = new List<CURRENT_SET>();
                // Both lists are loaded twice, yet each holds only these points, so a second load
                // replaces the points rather than adding to them.
                for (int i = 0; i < 2; i++)
                {
                    CURRENT_SET.makeTableFromCsv(file, tables, new List<int> { 1, 2 }, "UTF-8");
                    CURRENT_SET.makeTableFromCsv(file, table, 1, "UTF-8");
                }
                Assert.Equal(new[] { 1f, 3f }, tables[0].Select(p => p.second));
                Assert.Equal(new[] { 2f }, tables[1].Select(p => p.second));
                Assert.Equal(new[] { 0f, 10f }, table.Select(p => p.first));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void InverterDataIsReadFromNotchTxtAndItsParamsFiles()
        {
            CInvCurrent inverter = new CInvCurrent();
            // Notch.txt beside the dll gives four power notches. Notch 9 with a negative speed
            // still returns a no-load current of 100.
            inverter.SetParam(Path.Combine(Bve.Dir, "Notch", "Notch.txt"));
            Assert.Equal(4, inverter.getPowerNotchCount());
            Assert.Equal(new[] { 50f, 40f }, new[] { inverter.getPowerJerkRegulation_Down(), inverter.getBrakeJerkRegulation_Down() });
            Assert.Equal(75f, inverter.getPowerNoLoadCurrent(20f, 2));
            Assert.Equal(100f, inverter.getPowerNoLoadCurrent(-20f, 9));
            Assert.Equal(45f, inverter.getBrakeNoLoadCurrent(20f));
            Assert.Equal(400f, inverter.getBrakeCurrentMax(20f));

            // The copy keeps the dll's CSV files but rewrites the text files with ; and #
            // comments, tabs and leading spaces, which the parsed values must ignore.
            // RequiredNotch_Up 0, 1, 2, 3 gives a count of 3. The directory is deleted in finally.
            string dir = Path.Combine(Path.GetTempPath(), "NotchWithComments");
            Directory.CreateDirectory(dir);
            try
            {
                foreach (string csv in Directory.GetFiles(Path.Combine(Bve.Dir, "Notch"), "*.csv"))
                {
                    File.Copy(csv, Path.Combine(dir, Path.GetFileName(csv)), true);
                }
                File.WriteAllText(Path.Combine(dir, "Notch.txt"), "; inverter\n [Power] ; power\n\tParams = PowerParams.txt # file\nNoLoadCurrent = PowerNoLoadCurrent.csv\n[Brake]\nParams = BrakeParams.txt\nMaxCurrent = BrakeMaxCurrent.csv\nNoLoadCurrent = BrakeNoLoadCurrent.csv ;\n");
                File.WriteAllText(Path.Combine(dir, "PowerParams.txt"), " RequiredNotch_Up, 0, 1, 2, 3 ; 3 notches, slow\n\tJerkRegulation_Down, 30 # \n");
                File.WriteAllText(Path.Combine(dir, "BrakeParams.txt"), " RequiredNotch_Up, 1, 2, 3, 4, 5, 6, 7, 8\n JerkRegulation_Down, 20 ;\n");
                inverter = new CInvCurrent();
                inverter.SetParam(Path.Combine(dir, "Notch.txt"));
                Assert.Equal(3, inverter.getPowerNotchCount());
                Assert.Equal(new[] { 30f, 20f }, new[] { inverter.getPowerJerkRegulation_Down(), inverter.getBrakeJerkRegulation_Down() });
                Assert.Equal(75f, inverter.getPowerNoLoadCurrent(20f, 2));
                Assert.Equal(400f, inverter.getBrakeCurrentMax(20f));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
