/*
 * Builds piecewise-linear tables from a CSV file and reads values off them. Each row whose first
 * field parses as a number gives x, and each requested column that exists and parses adds a point
 * (x, y) to that column's table, so the tables may differ in length. interpolation walks a table
 * in file order and expects x to be ascending. The same pair type also carries a line's slope and
 * intercept, as returned by linear.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Collections.Generic;

namespace AtsPlugin
{
    class CURRENT_SET : pair<float, float>
    {
        public CURRENT_SET(float x, float y) : base(x, y)
        {
        }

        // 1列目を速度（x）、指定した列を値（y）として表を作る
        public static void makeTableFromCsv(string fileName, List<CURRENT_SET> table, int column, string encoding)
        {
            List<List<CURRENT_SET>> tables = new List<List<CURRENT_SET>>();
            makeTableFromCsv(fileName, tables, new List<int> { column }, encoding);
            table.Clear();
            table.AddRange(tables[0]);
        }

        // 指定した列ごとに表を作る
        public static void makeTableFromCsv(string fileName, List<List<CURRENT_SET>> tables, List<int> columns, string encoding)
        {
            tables.Clear();
            foreach (int column in columns)
            {
                tables.Add(new List<CURRENT_SET>());
            }
            // An empty table for each column already exists before this check, so a missing file
            // leaves them empty instead of failing; the single-column overload relies on that for
            // tables[0].
            if (!File.Exists(fileName))
            {
                return;
            }
            using (StreamReader sr = new StreamReader(fileName, Encoding.GetEncoding(encoding)))
            {
                while (!sr.EndOfStream)
                {
                    string[] token = sr.ReadLine().Split(',');
                    float x;
                    // A row whose first field is not a number, such as a header, is skipped as a
                    // whole.
                    if (!float.TryParse(token[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x))
                    {
                        continue;
                    }
                    for (int i = 0; i < columns.Count; i++)
                    {
                        float y;
                        if (columns[i] < token.Length && float.TryParse(token[columns[i]], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                        {
                            tables[i].Add(new CURRENT_SET(x, y));
                        }
                    }
                }
            }
        }

        // 点の間を直線で補間する（範囲外は端の値）
        public static float interpolation(float x, List<CURRENT_SET> points)
        {
            if (points.Count == 0)
            {
                return 0f;
            }
            if (x <= points[0].first)
            {
                return points[0].second;
            }
            // Example: with points (0,10) and (20,30), x=5 falls in the first segment with slope 1
            // and intercept 10 and gives 15, while x=40 gives the end value 30.
            for (int i = 1; i < points.Count; i++)
            {
                if (x < points[i].first)
                {
                    CURRENT_SET line = linear(points[i - 1].first, points[i - 1].second, points[i].first, points[i].second);
                    return line.first * x + line.second;
                }
            }
            return points[points.Count - 1].second;
        }

        public static float slope(float x1, float y1, float x2, float y2)
        {
            return (y2 - y1) / (x2 - x1);
        }

        // 2点を通る直線（first: 傾き、second: 切片）
        public static CURRENT_SET linear(float x1, float y1, float x2, float y2)
        {
            float a = slope(x1, y1, x2, y2);
            return new CURRENT_SET(a, y1 - a * x1);
        }
    }
}
