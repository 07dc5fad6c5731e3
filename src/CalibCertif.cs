/*
 * Turns a device's calibration reply text into documents. HacerCertificado fills a quality
 * certificate template and exports it as a PDF, the generar_bitest methods fill per-model
 * test-report templates the same way, and the generar_salida methods build plain-text summaries.
 * Each Word path runs in one order: copy the template from the path folder to the temp folder,
 * open and activate the copy, call replace for each placeholder, export the PDF, then close
 * without saving, quit Word and delete the copy. The reply is cut at known labels and its fields
 * are picked by position, so every parser depends on the reply's exact label order.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Word;
using System.Collections.Generic;
using System.Diagnostics;



namespace BioUpdate
{
    /// <summary>
    /// Keeps no state besides the template folder, and every method that starts Word creates its
    /// own Application instance, so calls never share a Word session.
    /// </summary>
    class CalibCertif
    {
        /// <summary>
        /// Folder of the running executable. Certificate templates are looked up under its
        /// Plantillas subfolder, and test-report templates directly inside it.
        /// </summary>
        private string path = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

        /// <summary>
        /// Returns true only once the certificate PDF has been exported, and any failure in the
        /// Word work is logged and gives false. rta must split into at least five pieces, because
        /// pieces 1 to 4 are read before the try block, so a short reply throws to the caller
        /// instead of returning false. reprint sends the PDF to a separate Reimpresiones folder on
        /// the desktop.
        /// </summary>
        public Boolean HacerCertificado(string modelo, string rta, string fabricante, Boolean reprint)
        {

            Boolean result = false;
            // Renames three model codes to the names used in template file names, output names and
            // the [model] placeholder. Any other code passes through unchanged.
            // ExistenCertificados applies the same mapping and must stay in step with it.
            if (modelo == "lC1020FR") modelo = "IC1020FR";
            if (modelo == "ICminiBIO") modelo = "MiniBio";
            if (modelo == "ICminiPRO") modelo = "MiniPro";

            DateTime fecha_hoy;
            int dia, mes, anio;

            // GetTempPath ends with a directory separator, so file names are appended to it
            // directly.
            string temp_path = Path.GetTempPath();

            // StringSplitOptions.None keeps empty entries, so two separators in a row, such as a
            // comma followed by a space, produce an empty piece and shift every later field by
            // one. Fields are taken by position: piece 1 is the lot, 2 the serial, 3 temp_60 and 4
            // temp_37, and piece 0 is ignored.
            string[] splitters = { " ", ",", ":", "\n", "\t" };
            string[] linea = rta.Split(splitters, StringSplitOptions.None);

            string lote;
            string serie;
            string temp_60;
            string temp_37;

            fecha_hoy = DateTime.Now;
            dia = fecha_hoy.Day;
            mes = fecha_hoy.Month;
            anio = fecha_hoy.Year;
            // D2 sets a minimum of two digits, so day 5 and month 3 become "05" and "03", while a
            // four-digit year is kept whole. The date is built by hand as day/month/year and does
            // not depend on the current culture.
            string fecha = dia.ToString("D2") + "/" + mes.ToString("D2") + "/" + anio.ToString("D2");

            // Left-pads with zeros: lot "12" becomes "0012" and serial "5" becomes "005", and
            // longer values stay as they are. These padded forms go into the certificate and into
            // the output folder and file names.
            lote = linea[1].PadLeft(4, '0');
            serie = linea[2].PadLeft(3, '0');
            temp_60 = linea[3];
            temp_37 = linea[4];


            // Word is started before the try so both catch paths can reach it. The outer catch
            // quits it when the template copy or open fails.
            Microsoft.Office.Interop.Word.Application wordApp = new Microsoft.Office.Interop.Word.Application();

            string temp_template = temp_path + "temp_template.dotx";

            // File.Copy does not overwrite, so a copy left from an earlier run would make the copy
            // below throw.
            if (File.Exists(temp_template))
                File.Delete(temp_template);
            // Set once the document is open. From then on the inner finally quits Word, so the
            // outer catch must not quit it again.
            bool opened = false;
            try
            {
                // The template is chosen by the mapped model and the manufacturer:
                // Plantillas\Certificado_calidad_<modelo>_<fabricante>.dotx next to the
                // executable. If it is missing, the copy throws and the outer catch quits Word,
                // which the inner finally has not done yet, and logs it, so the result stays false.
                File.Copy(path + "\\Plantillas\\Certificado_calidad_" + modelo + "_" + fabricante + ".dotx", temp_template);



                Microsoft.Office.Interop.Word.Documents myDocuments = wordApp.Documents;
                // replace searches through the application's active window, so the opened copy
                // must be activated before any placeholder is filled.
                Microsoft.Office.Interop.Word.Document doc = myDocuments.Open(temp_template);

                doc.Activate();
                opened = true;

                try
                {
                    //FIND REPLACE solution
                    replace("[lote]", lote, wordApp);
                    replace("[serie]", serie, wordApp);
                    // The MiniPro template gets no [temp.37] value, so any such placeholder in it
                    // stays as written.
                    if (modelo != "MiniPro")
                        replace("[temp.37]", temp_37, wordApp);
                    replace("[temp.60]", temp_60, wordApp);
                    replace("[fecha]", fecha, wordApp);
                    // Each replacement is case-sensitive and covers the whole document. A
                    // placeholder that is not in the template is just not found, and no exception
                    // is raised.
                    replace("[model]", modelo, wordApp);

                    // Output goes to the user's desktop. Reprints go one level deeper into a
                    // Reimpresiones folder created on demand, so they land apart from first prints
                    // of the same lot.
                    string documentos_path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
                    if (reprint)
                    {
                        documentos_path = documentos_path + "\\Reimpresiones";
                        if (!Directory.Exists(documentos_path)) Directory.CreateDirectory(documentos_path);
                    }

                    // Builds one folder per manufacturer, model and lot, and one file per serial.
                    // For example, fabricante "F", modelo "MiniBio", lote "0012" and serie "005"
                    // give folder "F - MiniBio0012" and file name "F - MiniBio0012-005". A second
                    // call with the same serial targets the same path.
                    string lote_folder = documentos_path + "\\" + fabricante + " - " + modelo + lote;
                    string file_name = fabricante + " - " + modelo + lote + "-" + serie;


                    if (!Directory.Exists(lote_folder))
                    {
                        Directory.CreateDirectory(lote_folder);
                    }

                    object missing = Missing.Value;
                    // Exports the whole document as a PDF optimized for print, without opening it
                    // afterwards and with no bookmarks. The From and To values of 1 only matter
                    // for a page range, and the temp template itself is never saved.
                    doc.ExportAsFixedFormat(lote_folder + "\\" + file_name, WdExportFormat.wdExportFormatPDF,
                        false, WdExportOptimizeFor.wdExportOptimizeForPrint, WdExportRange.wdExportAllDocument, 1,
                        1, WdExportItem.wdExportDocumentContent, false, true, WdExportCreateBookmarks.wdExportCreateNoBookmarks,
                        true, true, false, ref missing);

                    // Reached only when every replacement and the export succeeded.
                    result = true;
                }
                catch (Exception ex)
                {
                    // Any failure in filling or exporting lands here. Details are appended to
                    // log_calib.txt in the temp folder, so earlier entries are kept, and the
                    // finally below still closes the document and Word.
                    result = false;
                    Program.Logger("Problemas al abrir el archivo\n");
                    using (StreamWriter writer =
                        new StreamWriter(temp_path + "\\log_calib.txt", true))
                    {
                        writer.WriteLine("Message :" + ex.Message + "<br/>" + Environment.NewLine + "StackTrace :" +
                                         ex.StackTrace +
                                         Environment.NewLine + "Date :" + DateTime.Now.ToString());
                        writer.WriteLine(Environment.NewLine +
                        "-----------------------------------------------------------------------------" +
                        Environment.NewLine);
                    }
                    Program.Logger("Problemas al abrir el archivo\n" + ex);

                }
                finally
                {
                    // Cerramos the Word Document object
                    doc.Close(WdSaveOptions.wdDoNotSaveChanges);
                    // Closing without saving leaves the temp copy unchanged, quitting ends the
                    // Word process started above, and deleting the copy frees the temp name for
                    // the next call.
                    wordApp.Quit();
                    File.Delete(temp_template);
                }
            }
            catch (Exception ex)
            {
                // Failures raised before opened is set come from the template copy, Open or
                // Activate, and Word has not been quit for them yet. result stays false.
                if (!opened) wordApp.Quit();
                Program.Logger("Excepción al copiar archivo y eso: " + ex.Message);
            }
            // Logged on every path that reaches here, whether the export succeeded or not.
            Program.Logger("Terminó generación certificado. Result=" + result.ToString());
            return result;
        }
        /*
         FUNCTIONS
         */
        private void replace(string key, string value, Microsoft.Office.Interop.Word.Application app)
        {
            // Works on the selection of the active window, so it edits whichever document is
            // active in app, which is why callers activate their copy first. wdFindContinue wraps
            // past the end, so together with wdReplaceAll matches are replaced throughout and not
            // only after the selection. MatchCase keeps pairs such as [RM] and [Rm] apart. Only
            // the eleventh argument, Replace, is passed, and Missing.Value leaves the rest to the
            // Text and Replacement.Text already set on the Find object.
            Microsoft.Office.Interop.Word.Find findObject = app.ActiveWindow.Selection.Find;
            findObject.ClearFormatting();
            findObject.Replacement.ClearFormatting();
            findObject.Forward = true;
            findObject.Wrap = WdFindWrap.wdFindContinue;
            findObject.MatchCase = true;
            //remplazar palabra o frase
            findObject.Text = key;
            findObject.Replacement.Text = value;

            object replaceAll = Microsoft.Office.Interop.Word.WdReplace.wdReplaceAll;
            object missing = System.Reflection.Missing.Value;
            findObject.Execute(
                ref missing, ref missing, ref missing, ref missing, ref missing,
                ref missing, ref missing, ref missing, ref missing, ref missing,
                ref replaceAll, ref missing, ref missing, ref missing, ref missing);

        }

        /// <summary>
        /// Builds a printable summary of the FR reply. Pieces that contain "Sensor" become tube
        /// lines and the rest are picked by index. The indexes expect the labels in this order:
        /// serial, lot, firmware, date, time, language, then the RM to BP values and the two
        /// temperature checks. Piece 0 is the text before the first label. On any failure the text
        /// built so far is returned.
        /// </summary>
        private string generar_salidaFR(string rta)
        {
            // Split is ordinal and case-sensitive, so "LOT:" and "Lot:" are both listed to accept
            // either spelling, while "RM:" and "Rm:" stay distinct. "Tubo" cuts before each tube
            // line, leaving pieces such as "1 - Sensor 2 ..." that the loop below prefixes with
            // "Tubo " again.
            string[] splitStrings = { "Date=", "Time=", "Serial:", "LOT:", "Lot:", "FW:", "Language:", "Tubo", "RM:", "GM:", "BM:", "Rm:", "Gm:", "Bm:", "RP:", "GP:", "BP:", "Temp verif" /*Elementos donde copta*/};
            String res_to_print = "";

            String[] s = rta.Split(splitStrings, System.StringSplitOptions.None);
            // Line breaks become spaces and outer spaces are trimmed, so each value prints on one
            // line. Tabs are not removed.
            for (int i = 0; i < s.Length; i++)
                s[i] = s[i].Replace('\r', ' ').Replace('\n', ' ').Trim(' ');

            try
            {
                // Filtering keeps the original order in both lists. Setting the sensor pieces
                // aside is what makes the indexes below independent of how many tubes were
                // reported.
                var sensors = s.Where(x => x.Contains("Sensor")).ToList();
                IEnumerable<string> rest = s.Where(x => !x.Contains("Sensor")).ToList();
                // ElementAt throws when the reply has fewer pieces than expected. The catch logs
                // this and the partly built text is returned.
                res_to_print += "DATE: " + rest.ElementAt(4) + "\n";
                res_to_print += "TIME: " + rest.ElementAt(5) + "\n";
                res_to_print += "SERIAL NUM: " + rest.ElementAt(1) + "\n";
                res_to_print += "LOT: " + rest.ElementAt(2) + "\n";
                res_to_print += "FW: " + rest.ElementAt(3) + "\n";
                // Only the first word is kept, since the piece runs on to the next label.
                res_to_print += "LANGUAJE: " + rest.ElementAt(6).Split(' ')[0] + "\n\n";

                foreach (string sensor in sensors) res_to_print += "Tubo " + sensor + "\n";

                res_to_print += '\n';
                res_to_print += "RM: " + rest.ElementAt(7);
                res_to_print += "GM: " + rest.ElementAt(8);
                res_to_print += "BM: " + rest.ElementAt(9) + "\n";
                res_to_print += "Rm: " + rest.ElementAt(10);
                res_to_print += "Gm: " + rest.ElementAt(11);
                res_to_print += "Bm: " + rest.ElementAt(12) + "\n";
                res_to_print += "RP: " + rest.ElementAt(13);
                res_to_print += "GP: " + rest.ElementAt(14);
                res_to_print += "BPs: " + rest.ElementAt(15) + "\n\n";

                // After trimming, the piece reads like "hi: 38.0", and Substring(4) drops "hi: ",
                // leaving "38.0". The low piece reads like "low: 36.0", and its second word is
                // the value.
                res_to_print += "Temp Verif hi: " + rest.ElementAt(16).Substring(4) + "\n";
                res_to_print += "Temp Verif low: " + rest.ElementAt(17).Split(' ')[1] + "\n";
            }
            catch (Exception eex)
            {
                // Logged both through Program.Logger and to log_calib.txt in the temp folder. The
                // exception is not rethrown, and the partial text is returned.
                Program.Logger("Verificar la respuesta de la incubadora\n");
                using (StreamWriter writer =
                        new StreamWriter(Path.GetTempPath() + "\\log_calib.txt", true))
                {
                    writer.WriteLine("Message :" + eex.Message + "<br/>" + Environment.NewLine + "StackTrace :" +
                                     eex.StackTrace + Environment.NewLine + "Date :" + DateTime.Now.ToString());
                    writer.WriteLine(Environment.NewLine +
                    "-----------------------------------------------------------------------------" +
                    Environment.NewLine);
                }
                Program.Logger("Problemas en fc generar_salida" + eex);
            }
            return res_to_print;
        }

        /// <summary>
        /// Same scheme as generar_salidaFR for the LCD reply, which uses colon labels such as
        /// "Date:" and has more fields. The indexes expect time, date, time zone, serial, lot,
        /// firmware and language, then UV, WH and MAC address at pieces 8 to 10. The summary skips
        /// those three, and generar_bitestLCD uses them. The Ra, Ga and Ba values come before RM.
        /// </summary>
        private string generar_salidaLCD(string rta)
        {
            // "Time zone:" does not begin with "Time:", so the two labels never overlap and each
            // is cut on its own.
            string[] splitStrings = { "UV:", "WH:", "Ra:", "Ga:", "Ba:", "Date:", "Time:", "MAC Address:", "Time zone:", "Serial:", "LOT:", "Lot:", "FW:", "Language:", "Tubo", "RM:", "GM:", "BM:", "Rm:", "Gm:", "Bm:", "RP:", "GP:", "BP:", "Temp verif" /*Elementos donde copta*/};
            String res_to_print = "";

            String[] s = rta.Split(splitStrings, System.StringSplitOptions.None);
            for (int i = 0; i < s.Length; i++)
                s[i] = s[i].Replace('\r', ' ').Replace('\n', ' ').Trim(' ');

            try
            {
                var sensors = s.Where(x => x.Contains("Sensor")).ToList();
                IEnumerable<string> rest = s.Where(x => !x.Contains("Sensor")).ToList();
                // Date comes from piece 2 and time from piece 1 because this reply gives the time
                // first.
                res_to_print += "DATE: " + rest.ElementAt(2) + "\n";
                res_to_print += "TIME: " + rest.ElementAt(1) + "\n";
                res_to_print += "SERIAL NUM: " + rest.ElementAt(4) + "\n";
                res_to_print += "LOT: " + rest.ElementAt(5) + "\n";
                res_to_print += "FW: " + rest.ElementAt(6) + "\n";
                res_to_print += "LANGUAJE: " + rest.ElementAt(7).Split(' ')[0] + "\n\n";

                foreach (string sensor in sensors) res_to_print += "Tubo " + sensor + "\n";

                res_to_print += '\n';
                // RA, GA and BA come from the Ra:, Ga: and Ba: labels, ahead of the RM group.
                res_to_print += "RA: " + rest.ElementAt(11);
                res_to_print += "GA: " + rest.ElementAt(12);
                res_to_print += "BA: " + rest.ElementAt(13);
                res_to_print += "RM: " + rest.ElementAt(14);
                res_to_print += "GM: " + rest.ElementAt(15);
                res_to_print += "BM: " + rest.ElementAt(16) + "\n";
                res_to_print += "Rm: " + rest.ElementAt(17);
                res_to_print += "Gm: " + rest.ElementAt(18);
                res_to_print += "Bm: " + rest.ElementAt(19) + "\n";
                res_to_print += "RP: " + rest.ElementAt(20);
                res_to_print += "GP: " + rest.ElementAt(21);
                res_to_print += "BPs: " + rest.ElementAt(22) + "\n\n";

                // Uses the same trimming as the FR summary: Substring(4) drops "hi: ", and the low
                // value is the second word.
                res_to_print += "Temp Verif hi: " + rest.ElementAt(23).Substring(4) + "\n";
                res_to_print += "Temp Verif low: " + rest.ElementAt(24).Split(' ')[1] + "\n";
            }
            catch (Exception eex)
            {
                Program.Logger("Verificar la respuesta de la incubadora\n");
                using (StreamWriter writer =
                        new StreamWriter(Path.GetTempPath() + "\\log_calib.txt", true))
                {
                    writer.WriteLine("Message :" + eex.Message + "<br/>" + Environment.NewLine + "StackTrace :" +
                                     eex.StackTrace + Environment.NewLine + "Date :" + DateTime.Now.ToString());
                    writer.WriteLine(Environment.NewLine +
                    "-----------------------------------------------------------------------------" +
                    Environment.NewLine);
                }
                Program.Logger("Problemas en fc generar_salida" + eex);
            }
            return res_to_print;
        }

        /// <summary>
        /// PRO variant of the summary. Unlike the others it does not turn line breaks into spaces
        /// or trim the pieces, so values keep their surrounding whitespace and line breaks. The
        /// language and temperature pieces are printed whole. Piece 1 is skipped, and the date is
        /// read from piece 2.
        /// </summary>
        private string generar_salidaPRO(string rta)
        {
            string[] splitStrings = { "Date=", "Time=", "Serial:", "Lot:", "FW:", "Language:", "Tubo", "RM:", "GM:", "BM:", "Rm:", "Gm:", "Bm:", "RP:", "GP:", "BP:", "Temp verif" /*Elementos donde copta*/};
            String res_to_print = "";

            String[] s = rta.Split(splitStrings, System.StringSplitOptions.None);

            try
            {
                var sensors = s.Where(x => x.Contains("Sensor")).ToList();
                IEnumerable<string> rest = s.Where(x => !x.Contains("Sensor")).ToList();
                res_to_print += "DATE: " + rest.ElementAt(2) + "\n";
                res_to_print += "TIME: " + rest.ElementAt(3) + "\n";
                res_to_print += "SERIAL NUM: " + rest.ElementAt(4) + "\n";
                res_to_print += "LOT: " + rest.ElementAt(5) + "\n";
                res_to_print += "FW: " + rest.ElementAt(6) + "\n";
                // The whole language piece is printed, including anything that follows it up to
                // the next label.
                res_to_print += "LANGUAJE: " + rest.ElementAt(7) + "\n\n";


                // No space is added after "Tubo" because the untrimmed piece still starts with the
                // space that followed the label.
                foreach (string sensor in sensors) res_to_print += "Tubo" + sensor + "\n";

                res_to_print += '\n';
                res_to_print += "RM: " + rest.ElementAt(8);
                res_to_print += "GM: " + rest.ElementAt(9);
                res_to_print += "BM: " + rest.ElementAt(10) + "\n";
                res_to_print += "Rm: " + rest.ElementAt(11);
                res_to_print += "Gm: " + rest.ElementAt(12);
                res_to_print += "Bm: " + rest.ElementAt(13) + "\n";
                res_to_print += "RP: " + rest.ElementAt(14);
                res_to_print += "GP: " + rest.ElementAt(15);
                res_to_print += "BPs: " + rest.ElementAt(16) + "\n\n";

                // The reply is cut at "Temp verif", so each printed piece still starts with the
                // "hi:" or "low:" text that followed it.
                res_to_print += "Temp Verif hi: " + rest.ElementAt(17) + "\n";
                res_to_print += "Temp Verif low: " + rest.ElementAt(18) + "\n";
            }
            catch (Exception eex)
            {
                Program.Logger("Verificar la respuesta de la incubadora\n");
                using (StreamWriter writer =
                        new StreamWriter(Path.GetTempPath() + "\\log_calib.txt", true))
                {
                    writer.WriteLine("Message :" + eex.Message + "<br/>" + Environment.NewLine + "StackTrace :" +
                                     eex.StackTrace + Environment.NewLine + "Date :" + DateTime.Now.ToString());
                    writer.WriteLine(Environment.NewLine +
                    "-----------------------------------------------------------------------------" +
                    Environment.NewLine);
                }
                Program.Logger("Problemas en fc generar_salida" + eex);
            }
            return res_to_print;
        }

        /// <summary>
        /// BIO variant, with only date, time, serial, lot, firmware, language, the tube lines and
        /// the two temperature checks, and no colour values. Serial and lot come from one piece,
        /// piece 3, as its first and second words: "0123 0045 ..." gives serial "0123" and lot
        /// "0045".
        /// </summary>
        private string generar_salidaBIO(string rta)
        {
            // "SERIAL NUM.: " and "FW: " include their trailing space, so the space is removed
            // together with the label.
            string[] splitStrings = { "SERIAL NUM.: ", "Date=", "Time=", "Serial:", "Lot:", "FW: ", "Language:", "Tubo", "RM:", "GM:", "BM:", "Rm:", "Gm:", "Bm:", "RP:", "GP:", "BP:", "Temp verif" /*Elementos donde copta*/};
            String res_to_print = "";

            String[] s = rta.Split(splitStrings, System.StringSplitOptions.None);
            for (int i = 0; i < s.Length; i++)
                s[i] = s[i].Replace('\r', ' ').Replace('\n', ' ').Trim(' ');

            try
            {
                var sensors = s.Where(x => x.Contains("Sensor")).ToList();
                IEnumerable<string> rest = s.Where(x => !x.Contains("Sensor")).ToList();
                res_to_print += "DATE: " + rest.ElementAt(1) + "\n";
                res_to_print += "TIME: " + rest.ElementAt(2) + "\n";
                res_to_print += "SERIAL NUM: " + rest.ElementAt(3).Split(' ')[0] + "\n";
                res_to_print += "LOT: " + rest.ElementAt(3).Split(' ')[1] + "\n";
                res_to_print += "FW: " + rest.ElementAt(4) + "\n";
                res_to_print += "LANGUAJE: " + rest.ElementAt(5).Split(' ')[0] + "\n\n";

                foreach (string sensor in sensors) res_to_print += "Tubo" + sensor + "\n";

                // Two line breaks stand where the other variants print the colour values.
                res_to_print += '\n';
                res_to_print += '\n';

                res_to_print += "Temp Verif hi: " + rest.ElementAt(6).Substring(4) + "\n";
                res_to_print += "Temp Verif low: " + rest.ElementAt(7).Split(' ')[1] + "\n";
            }
            catch (Exception eex)
            {
                Program.Logger("Verificar la respuesta de la incubadora\n");
                using (StreamWriter writer =
                        new StreamWriter(Path.GetTempPath() + "\\log_calib.txt", true))
                {
                    writer.WriteLine("Message :" + eex.Message + "<br/>" + Environment.NewLine + "StackTrace :" +
                                     eex.StackTrace + Environment.NewLine + "Date :" + DateTime.Now.ToString());
                    writer.WriteLine(Environment.NewLine +
                    "-----------------------------------------------------------------------------" +
                    Environment.NewLine);
                }
                Program.Logger("Problemas en fc generar_salida" + eex);
            }
            return res_to_print;
        }

        /// <summary>
        /// Only checks for a template with the fixed "SELTATOR" manufacturer suffix. The model is
        /// mapped the same way as in HacerCertificado.
        /// </summary>
        public Boolean ExistenCertificados(string modelo)
        {
            // Must match the mapping in HacerCertificado, or this check and the certificate would
            // look for different template names.
            if (modelo == "lC1020FR") modelo = "IC1020FR";
            if (modelo == "ICminiBIO") modelo = "MiniBio";
            if (modelo == "ICminiPRO") modelo = "MiniPro";
            return File.Exists(path + "\\Plantillas\\Certificado_calidad_" + modelo + "_SELTATOR.dotx");
        }

        /// <summary>
        /// Copies a test-report template from path to temp_ptrn and opens the copy. When copying or
        /// opening fails, Word is quit and the exception goes on to the caller.
        /// </summary>
        private Microsoft.Office.Interop.Word.Document AbrirPlantilla(Microsoft.Office.Interop.Word.Application wordApp, string plantilla, string temp_ptrn)
        {
            try
            {
                // File.Copy does not overwrite, so each caller deletes temp_ptrn first.
                File.Copy(path + "\\" + plantilla, temp_ptrn);
                Microsoft.Office.Interop.Word.Documents myDocuments = wordApp.Documents;
                return myDocuments.Open(temp_ptrn);
            }
            catch
            {
                // Quits the Word instance the caller created, since the caller gets no document to
                // close. A bare throw keeps the original stack trace.
                wordApp.Quit();
                throw;
            }
        }

        /// <summary>
        /// Fills the FR test-report template and exports it as folder\name in PDF form. It returns
        /// the sensor lines joined as text. A failure while copying or opening the template quits
        /// Word and throws to the caller. A failure while filling it is logged and thrown to the
        /// caller, and no PDF is produced.
        /// </summary>
        private string generar_bitestFR(string rta, string folder, string name)
        {
            string temp_path = Path.GetTempPath();
            Microsoft.Office.Interop.Word.Application wordApp = new Microsoft.Office.Interop.Word.Application();
            // FR, LCD and PRO share this temp name, so two of them must not run at the same time.
            // Each one deletes a leftover copy first because File.Copy would not overwrite it.
            string temp_ptrn = temp_path + "\\temp_bitest.dotx";
            if (File.Exists(temp_ptrn)) File.Delete(temp_ptrn);
            // Called before the try, so a failed copy or open skips the finally below.
            // AbrirPlantilla has already quit Word by then.
            Microsoft.Office.Interop.Word.Document doc = AbrirPlantilla(wordApp, "plantilla_bitestFR.dotx", temp_ptrn);
            doc.Activate();

            // Here the temperature labels include "hi:" and "low:", so those pieces hold only the
            // values and need no Substring, unlike in generar_salidaFR.
            string[] splitStrings = { "Date=", "Time=", "LOT:", "Serial:", "Lot:", "FW:", "Language:", "Tubo", "RM:", "GM:", "BM:", "Rm:", "Gm:", "Bm:", "RP:", "GP:", "BP:", "Temp verif hi:", "Temp verif low:" /*Elementos donde copta*/};
            String s_total = "";

            String[] s = rta.Split(splitStrings, System.StringSplitOptions.None);
            for (int i = 0; i < s.Length; i++)
                s[i] = s[i].Replace('\r', ' ').Replace('\n', ' ').Trim(' ');

            try
            {
                var sensors = s.Where(x => x.Contains("Sensor")).ToList();
                IEnumerable<string> rest = s.Where(x => !x.Contains("Sensor")).ToList();
                // Same indexes as generar_salidaFR: serial, lot, firmware, date, time, language.
                replace("[date]", rest.ElementAt(4), wordApp);
                replace("[time]", rest.ElementAt(5), wordApp);
                replace("[serial num]", rest.ElementAt(1), wordApp);
                replace("[lot]", rest.ElementAt(2), wordApp);
                replace("[fw]", rest.ElementAt(3), wordApp);
                replace("[lenguaje]", rest.ElementAt(6).Split(' ')[0], wordApp);

                // s_total collects every tube line and becomes the method's return value.
                foreach (string sensor in sensors) s_total += "Tubo " + sensor + "\n";


                // Regex.Split cuts at each "Tubo n - Sensor m" header and drops it. Element 0 is
                // the text before the first header, which is empty here, and each later element is
                // the reading after one header. Example: "Tubo 1 - Sensor 1 OK\nTubo 1 - Sensor 2
                // OK\n" splits into "", " OK\n" and " OK\n".
                string sensor_patrn = "Tubo \\d+ - Sensor \\d+";
                string[] individual_s = Regex.Split(s_total, sensor_patrn);
                List<string> placeholders = new List<string>();
                // Produces 36 placeholders in row order: [t1s1], [t1s2], [t1s3], [t2s1] and so on
                // to [t12s3].
                for (int i = 1; i <= 12; i++) 
                {
                    for (int j = 1; j <= 3; j++) 
                    {
                        string placeholder = "[t" + i + "s" + j + "]";
                        placeholders.Add(placeholder);
                    }
                }
                // k starts at 1 to skip the empty leading element, and the n-th tube line fills
                // the n-th placeholder, so the fourth fills [t2s1]. Fewer than 36 tube lines make
                // individual_s[k] throw, which is logged and rethrown without a PDF. Extra lines
                // are ignored.
                int k = 1;
                foreach (string ph in placeholders) 
                {
                    replace(ph, individual_s[k], wordApp);
                    k += 1;
                }


                // MatchCase in replace keeps [RM] and [Rm] separate.
                replace("[RM]", rest.ElementAt(7), wordApp);
                replace("[GM]", rest.ElementAt(8), wordApp);
                replace("[BM]", rest.ElementAt(9), wordApp);
                replace("[Rm]", rest.ElementAt(10), wordApp);
                replace("[Gm]", rest.ElementAt(11), wordApp);
                replace("[Bm]", rest.ElementAt(12), wordApp);
                replace("[RP]", rest.ElementAt(13), wordApp);
                replace("[GP]", rest.ElementAt(14), wordApp);
                replace("[BPs]", rest.ElementAt(15), wordApp);
                replace("[temp verif hi]", rest.ElementAt(16), wordApp);
                // Keeps only the first word, dropping any text that follows in the same piece.
                replace("[temp verif low]", rest.ElementAt(17).Split(' ')[0], wordApp);

                object missing = Missing.Value;
                // The PDF goes to folder\name with the same export options as the certificate.
                doc.ExportAsFixedFormat(folder + "\\" + name, WdExportFormat.wdExportFormatPDF,
                    false, WdExportOptimizeFor.wdExportOptimizeForPrint, WdExportRange.wdExportAllDocument, 1,
                    1, WdExportItem.wdExportDocumentContent, false, true, WdExportCreateBookmarks.wdExportCreateNoBookmarks,
                    true, true, false, ref missing);
            }
            catch (Exception eex)
            {
                Program.Logger("Verificar la respuesta de la incubadora\n");
                using (StreamWriter writer =
                        new StreamWriter(temp_path + "\\log_calib.txt", true))
                {
                    writer.WriteLine("Message :" + eex.Message + "<br/>" + Environment.NewLine + "StackTrace :" +
                                     eex.StackTrace + Environment.NewLine + "Date :" + DateTime.Now.ToString());
                    writer.WriteLine(Environment.NewLine +
                    "-----------------------------------------------------------------------------" +
                    Environment.NewLine);
                }
                Program.Logger("Problemas en fc generar_salida" + eex);
                // Rethrown after logging, so the caller sees the failure. The finally still runs
                // first.
                throw;
            }
            finally
            {
                // Cerramos the Word Document object
                doc.Close(WdSaveOptions.wdDoNotSaveChanges);
                // Closing without saving keeps the template copy unchanged. Word is quit and the
                // copy deleted whether filling succeeded or failed.
                wordApp.Quit();
                File.Delete(temp_ptrn);
            }
            return s_total;
        }

        /// <summary>
        /// LCD test report, following the same flow as generar_bitestFR with the LCD template and
        /// label set, and also filling MAC, UV, WH and time zone. Pieces follow the order given for
        /// generar_salidaLCD. Failures while filling are logged and rethrown after Word is closed.
        /// A copy or open failure quits Word inside AbrirPlantilla and propagates.
        /// </summary>
        private string generar_bitestLCD(string rta, string folder, string name)
        {
            string temp_path = Path.GetTempPath();
            Microsoft.Office.Interop.Word.Application wordApp = new Microsoft.Office.Interop.Word.Application();
            string temp_ptrn = temp_path + "\\temp_bitest.dotx";
            if (File.Exists(temp_ptrn)) File.Delete(temp_ptrn);
            Microsoft.Office.Interop.Word.Document doc = AbrirPlantilla(wordApp, "plantilla_bitestLCD.dotx", temp_ptrn);
            doc.Activate();

            string[] splitStrings = { "UV:", "WH:", "Ra:", "Ga:", "Ba:", "Date:", "Time:", "MAC Address:", "Time zone:", "Serial:", "LOT:", "Lot:", "FW:", "Language:", "Tubo", "RM:", "GM:", "BM:", "Rm:", "Gm:", "Bm:", "RP:", "GP:", "BP:", "Temp verif hi:", "Temp verif low:" /*Elementos donde copta*/};
            String s_total = "";

            String[] s = rta.Split(splitStrings, System.StringSplitOptions.None);
            for (int i = 0; i < s.Length; i++)
                s[i] = s[i].Replace('\r', ' ').Replace('\n', ' ').Trim(' ');

            try
            {
                var sensors = s.Where(x => x.Contains("Sensor")).ToList();
                IEnumerable<string> rest = s.Where(x => !x.Contains("Sensor")).ToList();
                replace("[date]", rest.ElementAt(2), wordApp);
                replace("[time]", rest.ElementAt(1), wordApp);
                replace("[serial num]", rest.ElementAt(4), wordApp);
                replace("[lot]", rest.ElementAt(5), wordApp);
                replace("[fw]", rest.ElementAt(6), wordApp);
                replace("[lenguaje]", rest.ElementAt(7), wordApp);
                // The MAC value is the piece cut at its first space.
                replace("[MAC]", rest.ElementAt(10).Split(' ')[0], wordApp);
                replace("[UV]", rest.ElementAt(8), wordApp);
                replace("[WH]", rest.ElementAt(9), wordApp);
                replace("[TZ]", rest.ElementAt(3), wordApp);

                foreach (string sensor in sensors) s_total += "Tubo " + sensor + "\n";

                // Uses the same split and 12 by 3 placeholder fill as generar_bitestFR, so at
                // least 36 tube lines are needed.
                string sensor_patrn = "Tubo \\d+ - Sensor \\d+";
                string[] individual_s = Regex.Split(s_total, sensor_patrn);
                List<string> placeholders = new List<string>();
                for (int i = 1; i <= 12; i++) 
                {
                    for (int j = 1; j <= 3; j++) 
                    {
                        string placeholder = "[t" + i + "s" + j + "]";
                        placeholders.Add(placeholder);
                    }
                }
                int k = 1;
                foreach (string ph in placeholders) 
                {
                    replace(ph, individual_s[k], wordApp);
                    k += 1;
                }


                replace("[RA]", rest.ElementAt(11), wordApp);
                replace("[GA]", rest.ElementAt(12), wordApp);
                replace("[BA]", rest.ElementAt(13), wordApp);
                replace("[RM]", rest.ElementAt(14), wordApp);
                replace("[GM]", rest.ElementAt(15), wordApp);
                replace("[BM]", rest.ElementAt(16), wordApp);
                replace("[Rm]", rest.ElementAt(17), wordApp);
                replace("[Gm]", rest.ElementAt(18), wordApp);
                replace("[Bm]", rest.ElementAt(19), wordApp);
                replace("[RP]", rest.ElementAt(20), wordApp);
                replace("[GP]", rest.ElementAt(21), wordApp);
                replace("[BPs]", rest.ElementAt(22), wordApp);
                replace("[temp verif hi]", rest.ElementAt(23), wordApp);
                replace("[temp verif low]", rest.ElementAt(24).Split(' ')[0].Split('\r')[0], wordApp);

                object missing = Missing.Value;
                doc.ExportAsFixedFormat(folder + "\\" + name, WdExportFormat.wdExportFormatPDF,
                    false, WdExportOptimizeFor.wdExportOptimizeForPrint, WdExportRange.wdExportAllDocument, 1,
                    1, WdExportItem.wdExportDocumentContent, false, true, WdExportCreateBookmarks.wdExportCreateNoBookmarks,
                    true, true, false, ref missing);
            }
            catch (Exception eex)
            {
                Program.Logger("Verificar la respuesta de la incubadora\n");
                using (StreamWriter writer =
                        new StreamWriter(temp_path + "\\log_calib.txt", true))
                {
                    writer.WriteLine("Message :" + eex.Message + "<br/>" + Environment.NewLine + "StackTrace :" +
                                     eex.StackTrace + Environment.NewLine + "Date :" + DateTime.Now.ToString());
                    writer.WriteLine(Environment.NewLine +
                    "-----------------------------------------------------------------------------" +
                    Environment.NewLine);
                }
                Program.Logger("Problemas en fc generar_salida" + eex);
                throw;
            }
            finally
            {
                // Cerramos the Word Document object
                doc.Close(WdSaveOptions.wdDoNotSaveChanges);
                wordApp.Quit();
                File.Delete(temp_ptrn);
            }
            return s_total;
        }
        /// <summary>
        /// BIO test report, following the same flow as generar_bitestFR but with only 3 by 3 tube
        /// placeholders and no colour values. It uses its own temp file name, so it does not
        /// collide with the copy used by the FR, LCD and PRO reports.
        /// </summary>
        private string generar_bitestBIO(string rta, string folder, string name)
        {
            string temp_path = Path.GetTempPath();
            Microsoft.Office.Interop.Word.Application wordApp = new Microsoft.Office.Interop.Word.Application();
            string temp_ptrn = temp_path + "\\temp_bitestBIO.dotx";
            if (File.Exists(temp_ptrn)) File.Delete(temp_ptrn);
            Microsoft.Office.Interop.Word.Document doc = AbrirPlantilla(wordApp, "plantilla_bitestBIO.dotx", temp_ptrn);
            doc.Activate();

            string[] splitStrings = { "SERIAL NUM.: ", "Date=", "Time=", "Serial:", "Lot:", "FW: ", "Language:", "Tubo", "RM:", "GM:", "BM:", "Rm:", "Gm:", "Bm:", "RP:", "GP:", "BP:", "Temp verif" /*Elementos donde copta*/};
            String s_total = "";

            String[] s = rta.Split(splitStrings, System.StringSplitOptions.None);
            for (int i = 0; i < s.Length; i++)
                s[i] = s[i].Replace('\r', ' ').Replace('\n', ' ').Trim(' ');

            try
            {
                var sensors = s.Where(x => x.Contains("Sensor")).ToList();
                IEnumerable<string> rest = s.Where(x => !x.Contains("Sensor")).ToList();
                replace("[date]", rest.ElementAt(1), wordApp);
                replace("[time]", rest.ElementAt(2), wordApp);
                // Serial and lot are the first two words of piece 3, as in generar_salidaBIO.
                replace("[serial num]", rest.ElementAt(3).Split(' ')[0], wordApp);
                replace("[lot]", rest.ElementAt(3).Split(' ')[1], wordApp);
                replace("[fw]", rest.ElementAt(4), wordApp);
                replace("[lenguaje]", rest.ElementAt(5).Split(' ')[0], wordApp);

                foreach (string sensor in sensors) s_total += "Tubo " + sensor + "\n";

                string sensor_patrn = "Tubo \\d+ - Sensor \\d+";
                string[] individual_s = Regex.Split(s_total, sensor_patrn);
                List<string> placeholders = new List<string>();
                // Nine placeholders, [t1s1] to [t3s3], so at least nine tube lines are needed.
                for (int i = 1; i <= 3; i++) 
                {
                    for (int j = 1; j <= 3; j++) 
                    {
                        string placeholder = "[t" + i + "s" + j + "]";
                        placeholders.Add(placeholder);
                    }
                }
                int k = 1;
                foreach (string ph in placeholders) 
                {
                    replace(ph, individual_s[k], wordApp);
                    k += 1;
                }


                // Substring(4) drops the "hi: " left after splitting at "Temp verif".
                replace("[temp verif hi]", rest.ElementAt(6).Substring(4), wordApp);
                // After "Temp verif" the piece begins with "low: ", so the value is its second
                // word.
                replace("[temp verif low]", rest.ElementAt(7).Split(' ')[1], wordApp);

                object missing = Missing.Value;
                doc.ExportAsFixedFormat(folder + "\\" + name, WdExportFormat.wdExportFormatPDF,
                    false, WdExportOptimizeFor.wdExportOptimizeForPrint, WdExportRange.wdExportAllDocument, 1,
                    1, WdExportItem.wdExportDocumentContent, false, true, WdExportCreateBookmarks.wdExportCreateNoBookmarks,
                    true, true, false, ref missing);
            }
            catch (Exception eex)
            {
                Program.Logger("Verificar la respuesta de la incubadora\n");
                using (StreamWriter writer =
                        new StreamWriter(temp_path + "\\log_calib.txt", true))
                {
                    writer.WriteLine("Message :" + eex.Message + "<br/>" + Environment.NewLine + "StackTrace :" +
                                     eex.StackTrace + Environment.NewLine + "Date :" + DateTime.Now.ToString());
                    writer.WriteLine(Environment.NewLine +
                    "-----------------------------------------------------------------------------" +
                    Environment.NewLine);
                }
                Program.Logger("Problemas en fc generar_salida" + eex);
                throw;
            }
            finally
            {
                // Cerramos the Word Document object
                doc.Close(WdSaveOptions.wdDoNotSaveChanges);
                wordApp.Quit();
                File.Delete(temp_ptrn);
            }
            return s_total;
        }

        /// <summary>
        /// PRO test report, where the reply carries three blocks of twelve colour values that fill
        /// placeholders suffixed 1, 2 and 3. No pieces are set aside as sensor lines, so every
        /// piece keeps its position. Failures are handled as in generar_bitestFR.
        /// </summary>
        private string generar_bitestPRO(string rta, string folder, string name)
        {
            string temp_path = Path.GetTempPath();
            Microsoft.Office.Interop.Word.Application wordApp = new Microsoft.Office.Interop.Word.Application();
            string temp_ptrn = temp_path + "\\temp_bitest.dotx";
            if (File.Exists(temp_ptrn)) File.Delete(temp_ptrn);
            Microsoft.Office.Interop.Word.Document doc = AbrirPlantilla(wordApp, "plantilla_bitestPRO.dotx", temp_ptrn);
            doc.Activate();

            string[] splitStrings = { "Ra:", "Ga:", "Ba:", "Date=", "Time=", "Serial:", "Lot:", "FW:", "Language:", "Tubo", "RM:", "GM:", "BM:", "Rm:", "Gm:", "Bm:", "RP:", "GP:", "BP:", "Temp verif hi:", "Temp verif low:" /*Elementos donde copta*/};
            String s_total = "";

            String[] s = rta.Split(splitStrings, System.StringSplitOptions.None);
            for (int i = 0; i < s.Length; i++)
                s[i] = s[i].Replace('\r', ' ').Replace('\n', ' ').Trim(' ');

            try
            {
                // Index 0 is the text before the first label, and each later label adds exactly
                // one position. The reply must therefore hold the labels in the expected order
                // with no extra ones, and a stray "Tubo" counts as one.
                IEnumerable<string> rest = s.ToList();
                replace("[date]", rest.ElementAt(1), wordApp);
                replace("[time]", rest.ElementAt(2), wordApp);
                replace("[serial num]", rest.ElementAt(3), wordApp);
                replace("[lot]", rest.ElementAt(4), wordApp);
                replace("[fw]", rest.ElementAt(5), wordApp);
                replace("[lenguaje]", rest.ElementAt(6).Split(' ')[0], wordApp);


                // Each block runs Ra, Ga, Ba, RM, GM, BM, Rm, Gm, Bm, RP, GP, BP, filling pieces 7
                // to 18, 19 to 30 and 31 to 42.
                replace("[RA1]", rest.ElementAt(7), wordApp);
                replace("[GA1]", rest.ElementAt(8), wordApp);
                replace("[BA1]", rest.ElementAt(9), wordApp);
                replace("[RM1]", rest.ElementAt(10), wordApp);
                replace("[GM1]", rest.ElementAt(11), wordApp);
                replace("[BM1]", rest.ElementAt(12), wordApp);
                replace("[Rm1]", rest.ElementAt(13), wordApp);
                replace("[Gm1]", rest.ElementAt(14), wordApp);
                replace("[Bm1]", rest.ElementAt(15), wordApp);
                replace("[RP1]", rest.ElementAt(16), wordApp);
                replace("[GP1]", rest.ElementAt(17), wordApp);
                // Keeps only the first word, since this piece runs on to the next block's first
                // label.
                replace("[BPs1]", rest.ElementAt(18).Split(' ')[0], wordApp);

                replace("[RA2]", rest.ElementAt(19), wordApp);
                replace("[GA2]", rest.ElementAt(20), wordApp);
                replace("[BA2]", rest.ElementAt(21), wordApp);
                replace("[RM2]", rest.ElementAt(22), wordApp);
                replace("[GM2]", rest.ElementAt(23), wordApp);
                replace("[BM2]", rest.ElementAt(24), wordApp);
                replace("[Rm2]", rest.ElementAt(25), wordApp);
                replace("[Gm2]", rest.ElementAt(26), wordApp);
                replace("[Bm2]", rest.ElementAt(27), wordApp);
                replace("[RP2]", rest.ElementAt(28), wordApp);
                replace("[GP2]", rest.ElementAt(29), wordApp);
                replace("[BPs2]", rest.ElementAt(30).Split(' ')[0], wordApp);


                replace("[RA3]", rest.ElementAt(31), wordApp);
                replace("[GA3]", rest.ElementAt(32), wordApp);
                replace("[BA3]", rest.ElementAt(33), wordApp);
                replace("[RM3]", rest.ElementAt(34), wordApp);
                replace("[GM3]", rest.ElementAt(35), wordApp);
                replace("[BM3]", rest.ElementAt(36), wordApp);
                replace("[Rm3]", rest.ElementAt(37), wordApp);
                replace("[Gm3]", rest.ElementAt(38), wordApp);
                replace("[Bm3]", rest.ElementAt(39), wordApp);
                replace("[RP3]", rest.ElementAt(40), wordApp);
                replace("[GP3]", rest.ElementAt(41), wordApp);
                replace("[BPs3]", rest.ElementAt(42), wordApp);



                // The value is the first word of the piece after "Temp verif hi:".
                replace("[temp verif hi]", rest.ElementAt(43).Split(' ')[0], wordApp);

                object missing = Missing.Value;
                doc.ExportAsFixedFormat(folder + "\\" + name, WdExportFormat.wdExportFormatPDF,
                    false, WdExportOptimizeFor.wdExportOptimizeForPrint, WdExportRange.wdExportAllDocument, 1,
                    1, WdExportItem.wdExportDocumentContent, false, true, WdExportCreateBookmarks.wdExportCreateNoBookmarks,
                    true, true, false, ref missing);
            }
            catch (Exception eex)
            {
                Program.Logger("Verificar la respuesta de la incubadora\n");
                using (StreamWriter writer =
                        new StreamWriter(temp_path + "\\log_calib.txt", true))
                {
                    writer.WriteLine("Message :" + eex.Message + "<br/>" + Environment.NewLine + "StackTrace :" +
                                     eex.StackTrace + Environment.NewLine + "Date :" + DateTime.Now.ToString());
                    writer.WriteLine(Environment.NewLine +
                    "-----------------------------------------------------------------------------" +
                    Environment.NewLine);
                }
                Program.Logger("Problemas en fc generar_salida" + eex);
                throw;
            }
            finally
            {
                // Cerramos the Word Document object
                doc.Close(WdSaveOptions.wdDoNotSaveChanges);
                wordApp.Quit();
                File.Delete(temp_ptrn);
            }
            return s_total;
        }
    }
}
