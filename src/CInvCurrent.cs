/*
 * Loads inverter current settings from a configuration file and answers current lookups by speed
 * and notch. findTable reads [Power] and [Brake] sections that name a parameter file and CSV table
 * files, resolving each name against the configuration file's own folder. The notch counts are
 * then derived from each parameter file's RequiredNotch_Up line and used to build the tables
 * through CURRENT_SET.makeTableFromCsv. The jerk limits are read last. One shared instance from
 * GetInstance holds all the state, so SetParam must run before any getter is used.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

/// <summary>
/// CInvCurrentはインバータのデータを解析し、保持するクラスです。
/// </summary>
/// <remarks>インバータデータはシングルトンのためGetInstanceメソッドで取得してください。</remarks>
 
namespace  AtsPlugin
{
    class CInvCurrent
    {
        /// <summary>
        /// Section that findTable is reading; key lines only count while a Power or Brake section
        /// is active.
        /// </summary>
        private enum ParameterType
        {
            None,
            Power,
            Brake
        }

        /// <summary>
        /// Kept as a field, so the section reached at the end of one findTable call carries into
        /// the next call.
        /// </summary>
        private ParameterType m_paramtype = ParameterType.None;

        private string m_PowerParameterFileName = null;
        private string m_PowerNoLoadCurrentTableName = null;
        /// <summary>
        /// Default power jerk limit; it stays 50 if the parameter file or its JerkRegulation_Down
        /// line is missing.
        /// </summary>
        private float m_PowerJerkRegulation_Down = 50;
        /// <summary>
        /// One current table per power notch, filled from notch 1 upward by SetParam.
        /// </summary>
        private List<List<CURRENT_SET>> m_PowerNoLoadCurrentTable = new List<List<CURRENT_SET>>();
        private string m_BrakeParameterFileName = null;
        private string m_BrakeCurrentMaxTableName = null;
        private string m_BrakeNoLoadCurrentTableName = null;
        private float m_BrakeJerkRegulation_Down = 50;
        /// <summary>
        /// A single flat table with no per-notch split, unlike the power and brake maximum tables.
        /// </summary>
        private List<CURRENT_SET> m_BrakeNoLoadCurrentTable = new List<CURRENT_SET>();
        private List<List<CURRENT_SET>> m_BrakeMaxTable = new List<List<CURRENT_SET>>();

        private int m_PowerFinalNotch = 0;
        private int m_BrakeFinalNotch = 0;

        public static CInvCurrent instance = null;

        /// <summary>
        /// Creates the instance lazily on first call and returns that same object on every later
        /// call.
        /// </summary>
        public static CInvCurrent GetInstance() 
        {
            if (instance == null)
            {
                instance = new CInvCurrent();
            }
            return instance;
        }

        /// <summary>
        /// The order of steps matters: findTable sets the file names, the notch searches read those
        /// files, and the table builds use the notch counts. If the configuration file is missing,
        /// every name stays null, File.Exists(null) returns false, and no notch count is derived.
        /// </summary>
        public void SetParam(string name)
        {
            findTable(name);
            
            findPowerFinalNotch();
            findBrakeFinalNotch();

            // One list is reused for both sections; it holds notch numbers 1..N, so with 3 power
            // notches it holds 1, 2, 3.
            List<int> notchcount = new List<int>();    // ノッチ数を格納するリスト

            //ノッチの数に応じて電流テーブルを作成
            for (int i = 1; i < m_PowerFinalNotch+1; i++)
            {
                notchcount.Add(i);
            }

            //力行（空転なし）のテーブルを作成
            CURRENT_SET.makeTableFromCsv(m_PowerNoLoadCurrentTableName, m_PowerNoLoadCurrentTable, notchcount, "UTF-8");
            
            // Cleared so the brake notch list starts again from 1 instead of continuing after the
            // power notches.
            notchcount.Clear();

            //ノッチの数に応じて電流テーブルを作成
            for (int i = 1; i < m_BrakeFinalNotch+1; i++)
            {
                notchcount.Add(i);
            }

            // 制動の制限値テーブルの作成
            CURRENT_SET.makeTableFromCsv(m_BrakeCurrentMaxTableName, m_BrakeMaxTable, notchcount, "UTF-8");

            //制動（空転なし）のテーブルを作成
            CURRENT_SET.makeTableFromCsv(m_BrakeNoLoadCurrentTableName, m_BrakeNoLoadCurrentTable, m_BrakeFinalNotch, "UTF-8");

            // Runs after the tables are built; each call opens its parameter file again rather
            // than reusing the earlier read.
            setPowerJerkRegulation_Down();
            setBrakeJerkRegulation_Down();
        }

        public float getPowerJerkRegulation_Down()
        {
            return m_PowerJerkRegulation_Down;
        }

        /// <summary>
        /// An index at or past the table count falls back to the last table. With 3 tables, index 5
        /// uses table 2. Speed is made positive first, so reverse running reads the same curve.
        /// </summary>
        public float getPowerNoLoadCurrent(float speed, int index)
        {
            if (index < m_PowerNoLoadCurrentTable.Count)
            {
                return CURRENT_SET.interpolation(Math.Abs(speed), m_PowerNoLoadCurrentTable[index]);
            }
            else
            {
                return CURRENT_SET.interpolation(Math.Abs(speed), m_PowerNoLoadCurrentTable[m_PowerNoLoadCurrentTable.Count-1]);
            }
        }

        public float getBrakeJerkRegulation_Down()
        {
            return m_BrakeJerkRegulation_Down;
        }
        public float getBrakeNoLoadCurrent(float speed)
        {
            return CURRENT_SET.interpolation(Math.Abs(speed), m_BrakeNoLoadCurrentTable);
        }

        public float getBrakeCurrentMax(float speed, int index)
        {
            // Index is used as is, with no clamping, unlike getPowerNoLoadCurrent.
            return CURRENT_SET.interpolation(Math.Abs(speed), m_BrakeMaxTable[index]);
        }

        /// <summary>
        /// Always uses the last table, which is the highest brake notch built.
        /// </summary>
        public float getBrakeCurrentMax(float speed)
        {
            return CURRENT_SET.interpolation(Math.Abs(speed), m_BrakeMaxTable[m_BrakeMaxTable.Count - 1]);
        }

        public int getPowerNotchCount()
        {
            return m_PowerFinalNotch;
        }

        /// <summary>
        /// Each value line is split on '=' and only the text after the first '=' is used. A key
        /// outside a known section, or a key not listed here, is ignored. Section names and keys
        /// match without regard to case. Paths are joined with a backslash.
        /// </summary>
        public void findTable(string ConfigName)
        {
            string filePath = System.IO.Path.GetDirectoryName(ConfigName);
            if (File.Exists(ConfigName))
            {
                using (StreamReader sr = new StreamReader(ConfigName, Encoding.GetEncoding("UTF-8")))
                {
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        // Comments are stripped before trimming, so "[Power] ; note" still matches
                        // the section header.
                        LoadBveText.cleanUpBveStr(ref line);
                        LoadBveText.eraseSpace(ref line);
                        if (!String.IsNullOrEmpty(line))
                        {
                            if (line.Equals("[Power]", StringComparison.OrdinalIgnoreCase))
                            {
                                m_paramtype = ParameterType.Power;
                            }
                            else if (line.Equals("[Brake]", StringComparison.OrdinalIgnoreCase))
                            {
                                m_paramtype = ParameterType.Brake;
                            }
                            else        // テーブルファイル名、パラメータファイル名のいずれか
                            {
                                String[] token;                         // 行を分割後、格納する配列
                                token = line.Split('=');                //「=」を区切り文字として行を分割する　
                                for (int i = 0; i < token.Length; i++)
                                {
                                    token[i] = token[i].Trim();
                                }
                                if (m_paramtype == ParameterType.Power)
                                {
                                    if (token[0].Equals("Params", StringComparison.OrdinalIgnoreCase))
                                    {
                                        m_PowerParameterFileName = filePath + "\\" + token[1];
                                    }
                                    else if (token[0].Equals("NoLoadCurrent", StringComparison.OrdinalIgnoreCase))
                                    {
                                        m_PowerNoLoadCurrentTableName = filePath + "\\" + token[1];
                                    }
                                }
                                else if (m_paramtype == ParameterType.Brake)
                                {
                                    if (token[0].Equals("Params", StringComparison.OrdinalIgnoreCase))
                                    {
                                        m_BrakeParameterFileName = filePath + "\\" + token[1];
                                    }
                                    else if (token[0].Equals("MaxCurrent", StringComparison.OrdinalIgnoreCase))
                                    {
                                        m_BrakeCurrentMaxTableName = filePath + "\\" + token[1];
                                    }
                                    else if (token[0].Equals("NoLoadCurrent", StringComparison.OrdinalIgnoreCase))
                                    {
                                        m_BrakeNoLoadCurrentTableName = filePath + "\\" + token[1];
                                    }
                                }
                            }
                        }
                    }

                    sr.Close();
                }
            }
        }

        /// <summary>
        /// Counts the commas on the first RequiredNotch_Up line and subtracts one.
        /// "RequiredNotch_Up,0,10,20,30" has 4 commas, giving 3 notches. With no such line the
        /// count stays 0, the result is -1, and SetParam builds no power notch list.
        /// </summary>
        private void findPowerFinalNotch()
        {
            if (File.Exists(m_PowerParameterFileName))
            {
                int count = 0;

                using (StreamReader sr = new StreamReader(m_PowerParameterFileName, Encoding.GetEncoding("UTF-8")))
                {
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        LoadBveText.cleanUpBveStr(ref line);
                        LoadBveText.eraseSpace(ref line);

                        if (!String.IsNullOrEmpty(line))
                        {
                            if (line.StartsWith("RequiredNotch_Up", StringComparison.OrdinalIgnoreCase))
                            {
                                for (int j = 0; j < line.Length; j++)
                                {
                                    if (line[j] == ',')
                                    {
                                        count++;
                                    }
                                }
                                // Only the first matching line is counted.
                                break;
                            }
                        }
                    }

                    m_PowerFinalNotch = count - 1;

                    sr.Close();
                }
            }
        }

        /// <summary>
        /// Takes the last comma-separated value of the first line that starts with
        /// JerkRegulation_Down, matched with case. "JerkRegulation_Down,0,40" sets 40. float.Parse
        /// throws if that value is not a number.
        /// </summary>
        private void setPowerJerkRegulation_Down()
        {
            if (File.Exists(m_PowerParameterFileName))
            {
                using (StreamReader sr = new StreamReader(m_PowerParameterFileName, Encoding.GetEncoding("UTF-8")))
                {
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        LoadBveText.cleanUpBveStr(ref line);
                        LoadBveText.eraseSpace(ref line);

                        if (!String.IsNullOrEmpty(line))
                        {
                            if (line.StartsWith("JerkRegulation_Down"))
                            {
                                string[] token = line.Split(',');
                                for (int i = 0; i < token.Length; i++)
                                {
                                    token[i] = token[i].Trim();
                                }
                                m_PowerJerkRegulation_Down = float.Parse(token[token.Length - 1]);
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same comma count as the power search but with no subtraction.
        /// "RequiredNotch_Up,0,10,20,30" gives 4 brake notches where the power file would give 3.
        /// </summary>
        private void findBrakeFinalNotch()
        {
            if (File.Exists(m_BrakeParameterFileName))
            {
                int count = 0;

                using (StreamReader sr = new StreamReader(m_BrakeParameterFileName, Encoding.GetEncoding("UTF-8")))
                {
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        LoadBveText.cleanUpBveStr(ref line);
                        LoadBveText.eraseSpace(ref line);

                        if (!String.IsNullOrEmpty(line))
                        {
                            if (line.StartsWith("RequiredNotch_Up", StringComparison.OrdinalIgnoreCase))
                            {
                                for (int j = 0; j < line.Length; j++)
                                {
                                    if (line[j] == ',')
                                    {
                                        count++;
                                    }
                                }
                                break;
                            }
                        }
                    }

                    m_BrakeFinalNotch = count;

                    sr.Close();
                }
            }
        }
        /// <summary>
        /// Same scan as setPowerJerkRegulation_Down but on the brake parameter file. The default of
        /// 50 stays if nothing matches.
        /// </summary>
        private void setBrakeJerkRegulation_Down()
        {
            if (File.Exists(m_BrakeParameterFileName))
            {
                using (StreamReader sr = new StreamReader(m_BrakeParameterFileName, Encoding.GetEncoding("UTF-8")))
                {
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        LoadBveText.cleanUpBveStr(ref line);
                        LoadBveText.eraseSpace(ref line);

                        if (!String.IsNullOrEmpty(line))
                        {
                            if (line.StartsWith("JerkRegulation_Down"))
                            {
                                string[] token = line.Split(',');
                                for (int i = 0; i < token.Length; i++)
                                {
                                    token[i] = token[i].Trim();
                                }
                                m_BrakeJerkRegulation_Down = float.Parse(token[token.Length - 1]);
                                return;
                            }
                        }
                    }
                }
            }
        }
    }
}
