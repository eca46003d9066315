/*
 * Builds the main window in code, lets the user pick a report (PDF or CSV) and a cow list through
 * file dialogs, and on the run button passes both to ExcelProcessor.ProcessFiles on a background
 * task, together with the bundled basis.xls from the application folder and an output name. The
 * two path fields are the only state shared between the click handlers, and the run handler will
 * not start until both are set. Progress text comes back through Log, which moves the call onto
 * the UI thread. The tuple that ProcessFiles returns drives the summary dialog.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;

namespace GalleRex
{
    public class Form1 : Form
    {
        /// <summary>
        /// Assigned in SetupUI, which the constructor calls; null! only silences nullable warnings
        /// until then.
        /// </summary>
        private Label lblInfo = null!;
        private Button btnPdf = null!;
        private Label lblPdf = null!;
        private Button btnList = null!;
        private Label lblList = null!;
        private Label lblOutput = null!;
        private TextBox txtOutput = null!;
        private Button btnRun = null!;
        private Label lblLog = null!;
        private TextBox txtLog = null!;
        private System.ComponentModel.IContainer? components = null;

        /// <summary>
        /// Stays empty until a dialog is confirmed, and BtnRun_Click treats empty as not selected.
        /// It can also hold a CSV path, since the dialog accepts both.
        /// </summary>
        private string pdfPath = "";
        private string listExcelPath = "";

        public Form1()
        {
            InitializeComponent();
            // SetupUI runs after InitializeComponent, so its 700x700 size and its title replace
            // the 800x450 client size and the "Form1" title set there.
            SetupUI();
        }

        private void SetupUI()
        {
            this.Text = "TELRENIA aAa Analyse Vergelijker";
            this.Size = new System.Drawing.Size(700, 700);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = System.Drawing.Color.FromArgb(240, 240, 240);
            this.Font = new System.Drawing.Font("Segoe UI", 10F);

            lblInfo = new Label
            {
                Text = "Maak een nieuw Excel bestand op basis van het meegeleverde sjabloon.",
                Location = new System.Drawing.Point(20, 20),
                AutoSize = true,
                Font = new System.Drawing.Font("Segoe UI", 12F)
            };
            this.Controls.Add(lblInfo);

            btnPdf = new Button
            {
                Text = "1. Selecteer PDF of CSV Rapport",
                Location = new System.Drawing.Point(20, 70),
                Size = new System.Drawing.Size(250, 35)
            };
            btnPdf.Click += BtnPdf_Click;
            this.Controls.Add(btnPdf);

            lblPdf = new Label
            {
                Text = "Geen PDF geselecteerd",
                Location = new System.Drawing.Point(280, 78),
                AutoSize = true,
                ForeColor = System.Drawing.Color.Red
            };
            this.Controls.Add(lblPdf);

            btnList = new Button
            {
                Text = "2. Selecteer Lijst Excel (aAa_List)",
                Location = new System.Drawing.Point(20, 120),
                Size = new System.Drawing.Size(250, 35)
            };
            btnList.Click += BtnList_Click;
            this.Controls.Add(btnList);

            lblList = new Label
            {
                Text = "Geen Lijst Excel geselecteerd",
                Location = new System.Drawing.Point(280, 128),
                AutoSize = true,
                ForeColor = System.Drawing.Color.Red
            };
            this.Controls.Add(lblList);

            lblOutput = new Label
            {
                Text = "3. Naam voor nieuw bestand:",
                Location = new System.Drawing.Point(20, 180),
                AutoSize = true
            };
            this.Controls.Add(lblOutput);

            txtOutput = new TextBox
            {
                Text = "Nieuwe_Export",
                Location = new System.Drawing.Point(280, 177),
                Size = new System.Drawing.Size(300, 25)
            };
            this.Controls.Add(txtOutput);

            btnRun = new Button
            {
                Text = "▶ Genereer Nieuw Bestand",
                Location = new System.Drawing.Point(20, 230),
                Size = new System.Drawing.Size(660, 45),
                BackColor = System.Drawing.Color.FromArgb(40, 167, 69),
                ForeColor = System.Drawing.Color.White,
                Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold),
                FlatStyle = FlatStyle.Flat
            };
            btnRun.FlatAppearance.BorderSize = 0;
            btnRun.Click += BtnRun_Click;
            this.Controls.Add(btnRun);

            lblLog = new Label
            {
                Text = "Voortgang & Resultaten:",
                Location = new System.Drawing.Point(20, 300),
                AutoSize = true,
                Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold)
            };
            this.Controls.Add(lblLog);

            // Read-only; only Log writes to it, and BtnRun_Click clears it at the start of each
            // run.
            txtLog = new TextBox
            {
                Location = new System.Drawing.Point(20, 330),
                Size = new System.Drawing.Size(640, 300),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                BackColor = System.Drawing.Color.FromArgb(30, 30, 30),
                ForeColor = System.Drawing.Color.Lime,
                Font = new System.Drawing.Font("Consolas", 10F)
            };
            this.Controls.Add(txtLog);
        }

        private void BtnPdf_Click(object? sender, EventArgs e)
        {
            using var ofd = new OpenFileDialog
            {
                Title = "Selecteer PDF of CSV Analyse Rapport",
                Filter = "PDF of CSV bestanden|*.pdf;*.csv|All files|*.*"
            };
            // Cancelling leaves the previous path and label unchanged.
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                pdfPath = ofd.FileName;
                lblPdf.Text = Path.GetFileName(pdfPath);
                lblPdf.ForeColor = System.Drawing.Color.Green;
            }
        }

        private void BtnList_Click(object? sender, EventArgs e)
        {
            using var ofd = new OpenFileDialog
            {
                Title = "Selecteer Lijst Excel",
                Filter = "Excel 97-2003 (*.xls)|*.xls|All files (*.*)|*.*"
            };
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                listExcelPath = ofd.FileName;
                lblList.Text = Path.GetFileName(listExcelPath);
                lblList.ForeColor = System.Drawing.Color.Green;
            }
        }

        private void Log(string message)
        {
            // ProcessFiles runs on a thread-pool thread and receives this method as its callback,
            // so calls can arrive off the UI thread. Invoke reruns the method on the UI thread and
            // blocks the caller until the text is appended.
            if (InvokeRequired)
            {
                Invoke(new Action(() => Log(message)));
                return;
            }
            txtLog.AppendText(message + Environment.NewLine);
        }

        /// <summary>
        /// This is async void because it is an event handler, so exceptions have to be caught here,
        /// and the try block covers the whole background run.
        /// </summary>
        private async void BtnRun_Click(object? sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(pdfPath) || string.IsNullOrEmpty(listExcelPath))
            {
                MessageBox.Show("Selecteer eerst een PDF en een Lijst Excel bestand.", "Fout", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string outputName = txtOutput.Text.Trim();
            // For example, "Nieuwe_Export" becomes "Nieuwe_Export.xls", while "lijst.xls" is kept
            // as is. No folder is added here.
            if (!outputName.EndsWith(".xls")) outputName += ".xls";

            // The template must sit next to the executable. Checking for it before the button is
            // disabled leaves the UI untouched when it is missing.
            string basisExcelPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "basis.xls");
            if (!File.Exists(basisExcelPath))
            {
                MessageBox.Show("Kan basis.xls niet vinden in de applicatiemap.", "Fout", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Disabling the button stops a second run from starting while the first is awaited.
            // The finally block restores it whatever the outcome.
            btnRun.Enabled = false;
            btnRun.BackColor = System.Drawing.Color.Gray;
            btnRun.Text = "Bezig met verwerken...";
            txtLog.Clear();
            Log("Start verwerking...");
            Log(new string('-', 40));

            try
            {
                // Item1 is used as a sequence of printable change entries and Item2 as the number
                // of codes filled in. The await resumes on the UI thread, so the controls below
                // are touched directly.
                var result = await Task.Run(() => ExcelProcessor.ProcessFiles(pdfPath, listExcelPath, basisExcelPath, outputName, Log));
                var changed = result.Item1;
                var totalMatches = result.Item2;

                Log(new string('-', 40));
                Log("Verwerking voltooid.");

                string message = $"Verwerking succesvol!\n\nEr zijn in totaal {totalMatches} aAa-codes gevonden en ingevuld vanuit de PDF.\n";

                if (changed.Any())
                {
                    // Distinct drops repeated entries before counting, and only the first 20 are
                    // listed. For example, 27 distinct entries show 20 lines followed by "...en
                    // nog 7 andere wijzigingen."
                    var distinctChanged = changed.Distinct().ToList();
                    message += $"\nLET OP: {distinctChanged.Count} koeien hadden al een code in de Excel, maar deze is overschreven door een nieuwe code uit de PDF:\n";
                    message += string.Join("\n", distinctChanged.Take(20));
                    if (distinctChanged.Count > 20) message += $"\n...en nog {distinctChanged.Count - 20} andere wijzigingen.";
                    
                    MessageBox.Show(message, "Let op: aAa codes gewijzigd!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    message += "\nEr zijn geen bestaande aAa-codes overschreven (alles klopte of was nieuw).";
                    MessageBox.Show(message, "Voltooid", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the background task reaches this point through await, and its
                // message goes both to the log and to a dialog.
                Log(new string('-', 40));
                Log("Verwerking afgebroken door een fout.");
                Log(ex.Message);
                MessageBox.Show("Er is een fout opgetreden:\n" + ex.Message, "Fout", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnRun.Enabled = true;
                btnRun.BackColor = System.Drawing.Color.FromArgb(40, 167, 69);
                btnRun.Text = "▶ Genereer Nieuw Bestand";
            }
        }

        /// <summary>
        /// Only the components container is released here; the controls added to Controls are
        /// disposed by base.Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the components container that Dispose releases. SetupUI later overwrites the
        /// size and title set here.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Text = "Form1";
        }
    }
}
