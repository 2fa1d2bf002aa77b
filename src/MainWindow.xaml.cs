/*
 * Fills printable report templates with one hospital's yearly statistics from a Firebird database.
 * On load the window reads config.xml, opens one shared connection, and lists the report years and
 * current hospitals; Changed then loads the chosen year's Forms.xml into Form and the two form
 * lists. PrintDoc opens each selected Word .doc template, writes the header values, and replaces
 * "@(FORM_CODE:CODE_STRING:FFLTn)" placeholders with values from the MS table. CheckedDoc does the
 * same with Excel .xlsx templates. Both blank any placeholders left over and save into the
 * PathSaveAs folder, and both rely on Changed having set templatePath and Form first.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.CSharp.RuntimeBinder;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Shapes;
using System.Xml;
using Word = Microsoft.Office.Interop.Word;

namespace MSPrint
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds name/value pairs from config.xml; the code reads the keys host, database,
        /// username, password, WorkYear and WorkHospitals, and a missing key throws
        /// KeyNotFoundException where it is read.
        /// </summary>
        Dictionary<string, string> Config = new Dictionary<string, string>();
        /// <summary>
        /// Opened once in Window_Loaded and reused by every Select call; each caller closes its
        /// reader before running the next query.
        /// </summary>
        FbConnection DBConnection;
        Word._Application applicationW;
        Excel._Application applicationE;
        Word._Document document;
        /// <summary>
        /// This starting value is replaced by Changed, which Window_Loaded calls, so the print
        /// methods read templates from the per-year folder.
        /// </summary>
        DirectoryInfo templatePath = new DirectoryInfo("../resource/print templates/");
        /// <summary>
        /// Rebuilt by Changed from Forms.xml; the print methods look up entries here by the names
        /// shown in FormPrint and FormCheck.
        /// </summary>
        List<forma> Form = new List<forma>();

        public MainWindow()
        {
            InitializeComponent();
        }

        private FbDataReader Select(string sql, FbConnection BD, params FbParameter[] parameters)
        {
            FbCommand command = new FbCommand(sql, BD);
            foreach (FbParameter parameter in parameters)
            {
                command.Parameters.Add(parameter);
            }
            return command.ExecuteReader();
        }
        /// <summary>
        /// Appends one line to log.txt in the working directory, opening and closing the file on
        /// each call so every entry is written out at once.
        /// </summary>
        private void Logs(string LineText, string Path = "log.txt")
        {
                StreamWriter sw = new StreamWriter("log.txt", true);
                sw.WriteLine(LineText);
                sw.Close();
        }

        /// <summary>
        /// Order matters here: the config is read before the connection string is built, and the
        /// year is selected before Changed runs, because Changed uses Years.Text to find that
        /// year's template folder.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load("../conf/config.xml");
            foreach(XmlNode note in doc.DocumentElement.SelectNodes("*"))
            {
                // Each child element of the root supplies a name and a value attribute; a missing
                // attribute gives a NullReferenceException, and a repeated name makes
                // Dictionary.Add throw ArgumentException.
                Config.Add(note.Attributes.GetNamedItem("name").Value, note.Attributes.GetNamedItem("value").Value);
            }

            //дальше инициализируем форму
            PathSaveAs.Text = new DirectoryInfo("../temp").FullName;
            FbConnectionStringBuilder csb = new FbConnectionStringBuilder();
            csb.DataSource = Config["host"];
            csb.Database = Config["database"];
            csb.UserID = Config["username"];
            csb.Password = Config["password"];
            DBConnection = new FbConnection(csb.ToString());
            DBConnection.Open();
            // Only years that already have report rows appear in the year list.
            FbDataReader dr = Select("SELECT DISTINCT(report_year) FROM STAT_REPORT", DBConnection);
            while (dr.Read())
            {
                Years.Items.Add(dr["report_year"].ToString());
            }
            dr.Close();
            Years.SelectedItem = Config["WorkYear"];
            Changed(sender, e);
            // Lists hospitals whose version row has no end date, in sort_order order.
            dr = Select("SELECT H.id, H.hospital_name FROM hospitals H LEFT JOIN  hosp_versions HV ON HV.hospitals_id = H.id WHERE HV.end_date is Null ORDER BY sort_order", DBConnection);
            int i = 0;
            int k = 0;
            while (dr.Read())
            {
                // Items are written as "#<id> <name>" so the id can be parsed back later, e.g.
                // "#12 City Hospital".
                MO.Items.Add("#"+dr["id"].ToString() + " " + dr["HOSPITAL_NAME"].ToString());
                // Remembers the index of the hospital named in WorkHospitals; with no match, index
                // 0 stays selected, and with repeated ids the last one wins.
                if (dr["id"].ToString() == Config["WorkHospitals"])
                {
                    k = i;
                }
                i++;
            }
            dr.Close();
            MO.SelectedIndex = k;
            // The legal name and address come from user settings; the TextChanged handlers below
            // write them back.
            printAdres.Text = MSPrint.Properties.Settings.Default.YurAdres;
            printName.Text = MSPrint.Properties.Settings.Default.YurName;
    }

        private void PathSaveDoc(object sender, RoutedEventArgs e)
        {
            var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                PathSaveAs.Text = folderBrowserDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Searches one section at a time and returns the first range where Find succeeds, or null
        /// if no section matches. Find.Execute is called through reflection with 15 arguments: the
        /// text, then Missing for the rest except the fourth (MatchWildcards), which is false so
        /// "@(" and the parentheses match literally. After a successful Find the range shrinks to
        /// the match, so setting its Text replaces only that first occurrence.
        /// </summary>
        private Word.Range FindText(Word._Document document, object stringToFindObj)
        {
            object missing = System.Reflection.Missing.Value;
            Word.Range range;
            for (int i = 1; i <= document.Sections.Count; i++)
            {
                // A fresh section range is taken on each pass, because a successful Find narrows
                // the range it runs on.
                range = document.Sections[i].Range;
                bool b = (bool)range.Find.GetType().InvokeMember("Execute", BindingFlags.InvokeMethod, null, range.Find, new Object[] {
                    stringToFindObj, missing, missing, false, missing, missing, missing,missing, missing, missing, missing, missing, missing, missing,missing});
                if (b)
                {
                    return range;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs a wildcard replace-all over every section. The replacement comes from
        /// find.Replacement.Text, not from the replaceWith argument, which is passed as Missing.
        /// </summary>
        private void ReplaceText(Word._Document document, object stringToFindObj, string stringToReplaceObj)
        {
            object missing = System.Reflection.Missing.Value;
            for (int i = 1; i<=document.Sections.Count; i++)
            {
                Word.Find find = document.Sections[i].Range.Find;
                find.Replacement.Text = stringToReplaceObj;
                object replace = Word.WdReplace.wdReplaceAll;
                object findText = stringToFindObj;
                object matchCase = missing;
                object replaceWith = missing;
                object matchWholeWord = missing;
                // Wildcard matching is on, so the pattern uses Word wildcard syntax and literal
                // "@" and "(" must be escaped by the caller.
                object matchWildcards = true;
                object matchSoundsLike = missing;
                object matchWord = missing;
                object forward = missing;
                object wrap = missing;
                object format = missing;
                object readingOrder = missing;
                object findTextVar = missing;
                object replaceWithVar = missing;
                find.Execute(ref findText, ref matchCase, ref matchWholeWord,
                    ref matchWildcards, ref matchSoundsLike, ref matchWord, ref forward, ref wrap,
                    ref format, ref replaceWith, ref replace, ref replaceWithVar, ref readingOrder,
                    ref findTextVar, ref replaceWithVar);
            }
        }

        /// <summary>
        /// Replaces matches in every cell of the first worksheet only. Excel treats "?" as one
        /// character and "*" as any run, so "@(?*)" matches "@(" plus at least one character plus
        /// ")".
        /// </summary>
        private void ReplaceText(Excel.Workbook document, string stringToFindObj, string stringToReplaceObj)
        {
            document.Worksheets[1].Cells.Replace(stringToFindObj, stringToReplaceObj);
        }


        /// <summary>
        /// Produces one filled Word file per selected form, using a single Word instance. Word is
        /// quit after the loop, or in the catch block if any step throws.
        /// </summary>
        private void PrintDoc(object sender, RoutedEventArgs e)
        {
            try
            {
                // Turns "#12 City Hospital" into "12": Trim removes the leading '#', and the first
                // space-separated part is the id.
                string hospitalId = MO.SelectedItem.ToString().Trim('#').Split(' ')[0];
                string sql;
                Logs("запуск Word", "log.txt");
                applicationW = new Word.Application();
                FbDataReader dr;
                Word.Range range;
                PrintStatus.Value = 0;
                // The maximum is the number of selected forms; the value goes up once per form,
                // including forms whose template is missing.
                PrintStatus.Maximum = FormPrint.SelectedItems.Count;
                TextLog.Text += "Начало формирования файлов печати (" + DateTime.Now.ToString("HH:mm") + ").\r\n";
                Logs("Начало формирования файлов печати (" + DateTime.Now.ToString("HH:mm") + ").\r\n", "log.txt");
                Logs(templatePath.FullName, "log.txt");
                foreach (string sForm in FormPrint.SelectedItems)
                {
                    // Item names come from the same Forms.xml entries as Form, so the lookup finds
                    // a match; a name with no match would give index -1 and throw, which the catch
                    // below reports.
                    forma f = Form[Form.FindIndex(p => p.Name == sForm)];
                    TextLog.Text += "Формирование файла печати \"" + f.Name + "\"";
                    Logs("Формирование файла печати \"" + f.Name + "\"", "log.txt");
                    if (File.Exists(templatePath.FullName + f.Name + ".doc"))
                    {
                        Logs("Открытие файла печати \"" + f.Name + "\"", "log.txt");
                        object path = templatePath.FullName + f.Name + ".doc";
                        document = applicationW.Documents.Open(ref path, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                        //map data
                        if ((range = FindText(document, "@(Year)")) != null)
                        {
                            range.Text = Years.SelectedItem.ToString();
                        }
                        if ((range = FindText(document, "@(MO)")) != null)
                        {
                            range.Text = printName.Text;
                        }
                        if ((range = FindText(document, "@(Adres)")) != null)
                        {
                            range.Text = printAdres.Text;
                        }
                        foreach (tablica t in f.Tablici)
                        {
                            //log
                            Logs("Выборка данных \"" + f.Name + "\"", "log.txt");
                            // The form's fields come first in the column list, so they sit at
                            // ordinals 0 to FCount-1 and dr[i] below reads them by position.
                            // Example: Fields "F1;F2;F3" gives "SELECT F1, F2, F3, HOSPITALS_ID,
                            // FORM_CODE, CODE_STRING" with FCount 3.
                            sql = "SELECT " + t.Fields.Replace(";", ", ") + ", HOSPITALS_ID, FORM_CODE, CODE_STRING";
                                sql += " FROM MS ";
                            // form_code is compared with LIKE, so a table name in Forms.xml may
                            // contain % or _ patterns.
                            sql += " WHERE HOSPITALS_ID = @hospitalId AND report_year = @reportYear AND form_code like @formCode";
                            dr = Select(sql, DBConnection, new FbParameter("@hospitalId", hospitalId), new FbParameter("@reportYear", Years.SelectedItem?.ToString()), new FbParameter("@formCode", t.Name));
                            while (dr.Read())
                            {
                                // Each field i of each row fills "@(FORM_CODE:CODE_STRING:FFLTi)";
                                // e.g. FORM_CODE 1000, CODE_STRING 5, i = 2 gives
                                // "@(1000:5:FFLT2)".
                                for (int i = 0; i < t.FCount; i++)
                                {
                                    Logs("Поиск значения  \"" + dr["FORM_CODE"] + ":" + dr["CODE_STRING"] + ":FFLT" + i.ToString() + "\"", "log.txt");
                                    // Values that print as "0" are skipped, so their placeholders
                                    // stay and are blanked by the wildcard replace after the loop;
                                    // a DBNull prints as "" and is written as empty text.
                                    if (dr[i].ToString() != "0")
                                    {
                                        if ((range = FindText(document, "@(" + dr["FORM_CODE"] + ":" + dr["CODE_STRING"] + ":FFLT" + i.ToString() + ")")) != null)
                                        {
                                            range.Text = dr[i].ToString();
                                        }
                                    }
                                }
                                TextStatus.Content = "Формирование файла печати: " + sForm + " (" + t.Name + ":" + dr["CODE_STRING"] + ")";
                                // Handles pending window messages so the status text and progress
                                // bar can redraw during this long loop on the UI thread.
                                System.Windows.Forms.Application.DoEvents();
                            }
                            dr.Close();
                        }
                        // Word wildcard pattern: "@" and the parentheses are escaped, and "?*"
                        // matches one or more characters. Every placeholder left over, such as a
                        // skipped zero, becomes a single space.
                        ReplaceText(document, @"\@\(?*\)", " ");
                        if (Directory.Exists(PathSaveAs.Text) == false)
                        {
                            Directory.CreateDirectory(PathSaveAs.Text);
                        }
                        Logs(PathSaveAs.Text + "\\" + f.Name + ".doc", "log.txt");
                        object FileName = PathSaveAs.Text + "\\" + f.Name + ".doc";
                        // Writes the filled copy to the output folder; the Close below then
                        // discards changes, so the template on disk is left as it was.
                        document.SaveAs(ref FileName, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                        object SaveChanges = false;
                        document.Close(ref SaveChanges, Missing.Value, Missing.Value);
                        // Opens the saved file with its associated program when the checkbox is
                        // ticked.
                        if (OpenForm.IsChecked == true) System.Diagnostics.Process.Start((string)FileName);
                        TextLog.Text += " – успешно завершено (" + DateTime.Now.ToString("HH:mm") + ").\r\n";
                    }
                    else
                    {
                        TextLog.Text += " – ошибка файл шаблона не найден.\r\n";
                    }
                    PrintStatus.Value++;
                }
                applicationW.Quit(Missing.Value, Missing.Value, Missing.Value);
                applicationW = null;
                TextLog.Text += "Формирование файлов печати завершено.\r\n";
                TextLog.Text += "Файлы печати расположены: " + PathSaveAs.Text + "\r\n";
                TextStatus.Content = "Формирование файлов печати завершено.";
                PrintStatus.Value = PrintStatus.Maximum;
            }
            catch (Exception ex)
            {
                // On any failure Word is quit, which also discards the open document; the error
                // text goes to both the window log and log.txt.
                applicationW?.Quit(Missing.Value, Missing.Value, Missing.Value);
                applicationW = null;
                TextLog.Text += ex.ToString();
                Logs("Ошибка \"" + ex.ToString() + "\"", "log.txt");
            }
        }

        /// <summary>
        /// The Excel version of PrintDoc, for forms marked with a Check attribute. Workbooks.Add
        /// with a path creates a new workbook based on the .xlsx template, so the template is never
        /// changed.
        /// </summary>
        private void CheckedDoc(object sender, RoutedEventArgs e)
        {
            Excel.Workbook xl = null;
            try
            {
                string hospitalId = MO.SelectedItem.ToString().Trim('#').Split(' ')[0];
                string sql;
                Logs("запуск Excel", "log.txt");
                applicationE = new Excel.Application();
                FbDataReader dr;
                PrintStatus.Value = 0;
                PrintStatus.Maximum = FormCheck.SelectedItems.Count;
                TextLog_Check.Text += "Начало формирования файлов печати (" + DateTime.Now.ToString("HH:mm") + ").\r\n";
                Logs("Начало формирования файлов печати (" + DateTime.Now.ToString("HH:mm") + ").\r\n", "log.txt");
                Logs(templatePath.FullName, "log.txt");
                foreach (string sForm in FormCheck.SelectedItems)
                {
                    forma f = Form[Form.FindIndex(p => p.Name == sForm)];
                    TextLog_Check.Text += "Формирование файла печати \"" + f.Name + "\"";
                    Logs("Формирование файла печати \"" + f.Name + "\"", "log.txt");
                    if (File.Exists(templatePath.FullName + f.Name + ".xlsx"))
                    {
                        Logs("Открытие файла печати \"" + f.Name + "\"", "log.txt");
                        object path = templatePath.FullName + f.Name + ".xlsx";
                        xl = applicationE.Workbooks.Add(path);
                        foreach (tablica t in f.Tablici)
                        {
                            //log
                            Logs("Выборка данных \"" + f.Name + "\"", "log.txt");
                            sql = "SELECT " + t.Fields.Replace(";", ", ") + ", HOSPITALS_ID, FORM_CODE, CODE_STRING";
                                sql += " FROM MS ";
                            sql += " WHERE HOSPITALS_ID = @hospitalId AND report_year = @reportYear AND form_code like @formCode";
                            dr = Select(sql, DBConnection, new FbParameter("@hospitalId", hospitalId), new FbParameter("@reportYear", Years.SelectedItem?.ToString()), new FbParameter("@formCode", t.Name));
                            while (dr.Read())
                            {
                                for (int i = 0; i < t.FCount; i++)
                                {
                                    Logs("Поиск значения  \"" + dr["FORM_CODE"] + ":" + dr["CODE_STRING"] + ":FFLT" + i.ToString() + "\"", "log.txt");
                                    if (dr[i].ToString() != "0")
                                    {
                                        // Cells.Replace changes every cell holding this
                                        // placeholder on the first sheet, unlike the Word path,
                                        // which fills only the first occurrence.
                                        xl.Worksheets[1].Cells.Replace("@(" + dr["FORM_CODE"] + ":" + dr["CODE_STRING"] + ":FFLT" + i.ToString() + ")", dr[i].ToString());
                                    }
                                }
                                TextStatus.Content = "Формирование файла печати: " + sForm + " (" + t.Name + ":" + dr["CODE_STRING"] + ")";
                                System.Windows.Forms.Application.DoEvents();
                            }
                            dr.Close();
                        }
                        // Leftover placeholders become empty cells, not spaces as in the Word
                        // output.
                        ReplaceText(xl, @"@(?*)", "");
                        if (Directory.Exists(PathSaveAs.Text) == false)
                        {
                            Directory.CreateDirectory(PathSaveAs.Text);
                        }
                        Logs(PathSaveAs.Text + "\\" + f.Name + ".xlsx", "log.txt");
                        // Saved under the form's name in the output folder; the workbook is then
                        // closed without saving again.
                        xl.SaveAs(PathSaveAs.Text + "\\" + f.Name + ".xlsx", Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Excel.XlSaveAsAccessMode.xlNoChange, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                        xl.Close(false, Missing.Value, Missing.Value);
                        // Cleared so the catch block does not close a workbook that is already
                        // closed.
                        xl = null;
                        if (OpenForm.IsChecked == true) System.Diagnostics.Process.Start(PathSaveAs.Text + "\\" + f.Name + ".xlsx");
                        TextLog_Check.Text += " – успешно завершено (" + DateTime.Now.ToString("HH:mm") + ").\r\n";
                    }
                    else
                    {
                        TextLog_Check.Text += " – ошибка файл шаблона не найден.\r\n";
                    }
                    PrintStatus.Value++;
                }
                applicationE.Quit();
                applicationE = null;
                TextLog_Check.Text += "Формирование файлов печати завершено.\r\n";
                TextLog_Check.Text += "Файлы печати расположены: " + PathSaveAs.Text + "\r\n";
                TextStatus.Content = "Формирование файлов печати завершено.";
                PrintStatus.Value = PrintStatus.Maximum;
            }
            catch (Exception ex)
            {
                // Excel and its open workbook are shut down on any failure so that no hidden
                // instance is left running.
                xl?.Close(false, Missing.Value, Missing.Value);
                applicationE?.Quit();
                applicationE = null;
                TextLog_Check.Text += ex.ToString();
                Logs("Ошибка \"" + ex.ToString() + "\"", "log.txt");
            }
        }
        /// <summary>
        /// Called from Window_Loaded. It clears both lists and Form before reloading, so repeated
        /// calls do not duplicate entries, and when the year has no Forms.xml both lists stay
        /// empty.
        /// </summary>
        public void Changed(object sender, EventArgs e)
        {
            FormPrint.Items.Clear();
            FormCheck.Items.Clear();
            Form.Clear();
            // Templates live under a per-year folder, so templatePath is reset here each time the
            // year changes.
            templatePath = new DirectoryInfo("../resource/" + Years.Text + "/print templates/");
            if (File.Exists("../resource/" + Years.Text + "/print templates/Forms.xml"))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load("../resource/" + Years.Text + "/print templates/Forms.xml");
                // Only direct "forma" children of the root are read. Every form goes to FormPrint,
                // and forms that have a Check attribute with any value also go to FormCheck.
                foreach (XmlNode note in doc.DocumentElement)
                {
                    if (note.Name == "forma")
                    {
                        forma f = new forma();
                        FormPrint.Items.Add(note.Attributes.GetNamedItem("name").Value);
                        if (note.Attributes["Check"] != null) FormCheck.Items.Add(note.Attributes.GetNamedItem("name").Value);
                        f.Name = note.Attributes.GetNamedItem("name").Value;
                        List<tablica> tablici = new List<tablica>();
                        foreach (XmlNode node in note)
                        {
                            if (node.Name == "tablica")
                            {
                                tablica t = new tablica();
                                t.Name = node.Attributes.GetNamedItem("name").Value;
                                t.Fields = node.InnerText;
                                // FCount is the number of semicolon-separated names, e.g. "F1;F2"
                                // gives 2, and sets how many leading columns the print loops read.
                                t.FCount = node.InnerText.Split(';').Length;
                                tablici.Add(t);
                            }
                        }
                        f.Tablici = tablici;
                        Form.Add(f);
                    }
                }
            }
        }

        /// <summary>
        /// The address is saved to user settings on every text change, so it is restored at the
        /// next start.
        /// </summary>
        private void printAdresChanged(object sender, TextChangedEventArgs e)
        {
            MSPrint.Properties.Settings.Default.YurAdres = printAdres.Text;
            MSPrint.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Saves the legal name on every text change, as the address handler does.
        /// </summary>
        private void printNameChanged(object sender, TextChangedEventArgs e)
        {
            MSPrint.Properties.Settings.Default.YurName = printName.Text;
            MSPrint.Properties.Settings.Default.Save();
        }
    }

    /// <summary>
    /// One data table of a form: Name is the form_code pattern used in the query, and Fields lists
    /// the column names separated by semicolons, with FCount giving their number.
    /// </summary>
    class tablica
    {
        public string Name { get; set; }
        public string Fields { get; set; }
        public int FCount { get; set; }
    }

    /// <summary>
    /// A printable form: its Name names the template file (.doc or .xlsx), and Tablici lists the
    /// tables whose values fill it.
    /// </summary>
    class forma
    {
        public string Name { get; set; }
        public List<tablica> Tablici { get; set; }
    }
}
