/*
 * Reads a block of float samples from a Modbus slave's FRAM and saves them as a CSV file chosen by
 * the user. When the dialog is shown, updateDialogData reads ten holding registers from 750:
 * sample rates, channel count, channel bitmask, and the FRAM write and read sample positions. It
 * fills the info box and the default sample count from them. A button click validates the count,
 * suggests a descriptive file name, optionally resets the read pointer at 758/759, and starts a
 * BackgroundWorker. bw_DoWork polls register 798 in chunks, buffers every sample, and writes the
 * CSV only after the last chunk. The button text doubles as the start/cancel state, and a 10
 * second timer updates the shared sample rate field.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using ModbusLib;
using ModbusLib.Functions;
using System.Diagnostics;
using System.Timers;

namespace ModbusDemo {

	/// <summary>
	/// Plain holder pairing a register label with a parameter name and value, all as strings; the
	/// constructor stores its third argument as ParameterValue.
	/// </summary>
	public class InfoKeyValue {
		public string Register;
		public string ParameterName;
		public string ParameterValue;

		public InfoKeyValue(string Register, string ParameterName, string ParameterWert) {
			this.Register = Register;
			this.ParameterName = ParameterName;
			this.ParameterValue = ParameterWert;
		}
	}

    public partial class SaveFramDialog : Form {
        /// <summary>
        /// Seven channel slots: bits 0 to 6 of the bitmask register are examined, and every CSV
        /// line gets this many fields.
        /// </summary>
        private const int MaxChannelCount = 7;
        /// <summary>
        /// button1_Click compares the button's text with ButtonStartText to choose between starting
        /// and cancelling, so the two texts must stay different.
        /// </summary>
        private const string ButtonCancelText = "Auslesevorgang abbrechen";
        private const string ButtonStartText = "Messwerte übertragen + speichern (Reg #798)";
        
        /// <summary>
        /// Set from the save dialog before the worker starts; the worker writes to this path and
        /// deletes it after a failed request or a cancel.
        /// </summary>
        private string CurrentSavedFilename = "";
        /// <summary>
        /// One flag per channel, set from the bitmask in updateDialogData and read by the CSV loop
        /// in bw_DoWork to decide which columns get samples.
        /// </summary>
        private bool[] Active_Channel = new bool[MaxChannelCount];
        private ModbusMaster ModBus;
        private byte SlaveAdr;

        private float Total_Samplerate;
        private float Channel_Samplerate;
        private ushort Active_Channel_Count;
        private ushort Active_Channels_Bitmask;
        /// <summary>
        /// Taken from registers 756/757 and shown as the known number of stored samples; 0 makes
        /// the suggested file name say TotalSamples=unknown.
        /// </summary>
        private uint Fram_Write_SampleAdr;
        /// <summary>
        /// Taken from registers 758/759; a nonzero value means reading would continue from that
        /// position, which button1_Click offers to reset.
        /// </summary>
        private uint Fram_Read_SampleAdr;
        /// <summary>
        /// Written by the worker thread and read by the timer thread, hence volatile;
        /// LastSekSamplesGot holds the count at the previous timer tick.
        /// </summary>
        volatile private uint SamplesGot = 0;
        volatile private uint LastSekSamplesGot = 0;

        /// <summary>
        /// Samples per second over the last 10 second window; it stays 0 until the first tick, and
        /// the progress text then shows a question mark for the rate.
        /// </summary>
        double SamplesPerSec = 0;
        private System.ComponentModel.BackgroundWorker bw;

        /// <summary>
        /// Keeps the shared Modbus master and the slave address; nothing is read from the device
        /// until the dialog is shown.
        /// </summary>
        public SaveFramDialog(ModbusMaster ModBus, byte SlaveAdr) {
            InitializeComponent();
            this.ModBus = ModBus;
            this.SlaveAdr = SlaveAdr;
            for (int x = 0; x < MaxChannelCount; x++) {
                this.Active_Channel[x] = false;
            }
            this.button1.Text = SaveFramDialog.ButtonStartText;
        }

        /// <summary>
        /// Reads ten holding registers from 750 with a 5 s timeout and decodes them in pairs:
        /// floats from offsets 0-1 and 2-3, single registers at 4 and 5, 32-bit values from 6-7 and
        /// 8-9. On failure it sets Cancel, warns and closes the dialog. It runs on show and again
        /// after each worker completion, so the values shown are reread after every transfer.
        /// </summary>
        private void updateDialogData() {
            const ushort StartReg = 750;
            F03_ReadHoldingRegs FunctionOut;

            // lese current Fram infos aus:
            FunctionOut = new F03_ReadHoldingRegs(SlaveAdr, StartReg, 10);
            if (ModBus.SendRequest(FunctionOut, 5000) == true) {
                List<InfoKeyValue> InfoData;

                InfoData = new List<InfoKeyValue>();
                Total_Samplerate = GenericModbusFunction.FloatFromRegs(FunctionOut.ReceivedRegContents[0], FunctionOut.ReceivedRegContents[1]);
                Channel_Samplerate = GenericModbusFunction.FloatFromRegs(FunctionOut.ReceivedRegContents[2], FunctionOut.ReceivedRegContents[3]);
                Active_Channel_Count = FunctionOut.ReceivedRegContents[4];
                Active_Channels_Bitmask = FunctionOut.ReceivedRegContents[5];
                Fram_Write_SampleAdr = GenericModbusFunction.Uint32FromRegs(FunctionOut.ReceivedRegContents[6], FunctionOut.ReceivedRegContents[7]);
                Fram_Read_SampleAdr = GenericModbusFunction.Uint32FromRegs(FunctionOut.ReceivedRegContents[8], FunctionOut.ReceivedRegContents[9]);

                textBox1.Text = "";
                textBox1.Text += "Total_Samplerate: " + Total_Samplerate.ToString("F2") + " Hz";
                textBox1.Text += "\r\nChannel_Samplerate: " + Channel_Samplerate.ToString("F2") + " Hz";
                textBox1.Text += "\r\n(known) Stored Samples: " + Fram_Write_SampleAdr.ToString();

                textBox1.Text += "\r\nFram_Read_SampleAdr: " + Fram_Read_SampleAdr.ToString();
                textBox1.Text += "\r\nActive_Channel_Count: " + Active_Channel_Count.ToString() + " --> \r\n";

                // Example: bitmask 0x05 has bits 0 and 2 set, so channels 0 and 2 are marked
                // active and the text ends with CH0,CH2.
                for (ushort i = 0; i < SaveFramDialog.MaxChannelCount; i++) {
                    Active_Channel[i] = false;
                    if ((Active_Channels_Bitmask & (1 << i)) > 0) {
                        if (i == 0) {
                            textBox1.Text += "CH" + i.ToString();
                        } else {
                            textBox1.Text += ",CH" + i.ToString();
                        }
                        // Each read clears the entry first, so after a refresh only the channels of
                        // the current bitmask are marked.
                        Active_Channel[i] = true;
                    }
                }
            } else {
                this.DialogResult = DialogResult.Cancel;
                MessageBox.Show("Fehler bei Auslesung der FRAM Konfiguration", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                this.Close();
            }
        }

        private void SaveFramDialog_Shown(object sender, EventArgs e) {
            updateDialogData();
            // The default sample count is the known number of stored samples, so by default
            // everything recorded is requested.
            this.textBox2.Text = this.Fram_Write_SampleAdr.ToString();
        }

        private void button1_Click(object sender, EventArgs e) {
            if (button1.Text == ButtonStartText) {  //alle Daten vom FRAM puffern + speichern
                // lese KOMPLETTES Sensor Fram aus! + Speicher mit Zeitstempel im Filename ab:
                try {
                    // Convert.ToUInt32 throws on empty, non-numeric, negative or too large text,
                    // and the catch reports that; zero is rejected separately.
                    if (Convert.ToUInt32(textBox2.Text) == 0) {
                        MessageBox.Show("Bitte Sampleanzahl != 0 angeben!", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                } catch { 
                    MessageBox.Show("Sampleanzahl inkorrekt!", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                SaveFileDialog FileDialog = new SaveFileDialog();
                FileDialog.Filter = "csv files (*.csv)|*.csv|All files (*.*)|*.*";
                FileDialog.FilterIndex = 1;
                FileDialog.RestoreDirectory = true;
                // Whole seconds since 1970 in UTC go into the suggested name next to the local
                // short date, whose slashes become dashes because a slash cannot appear in a file
                // name.
                string dateiNameZeitstempel = ((Int32)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds).ToString();
                // The suggested name records channel count, both rates, the requested and stored
                // sample counts, and the start position, so the CSV can be interpreted later.
                if (Fram_Write_SampleAdr != 0) {
                    FileDialog.FileName = DateTime.Now.ToShortDateString().Replace('/', '-') + "_" + dateiNameZeitstempel +
                        "_ChanCount=" + this.Active_Channel_Count.ToString() +
                        "_Tfs=" + this.Total_Samplerate.ToString("F2") + "_Cfs=" + this.Channel_Samplerate.ToString("F2") +
                        "_FileSamples=" + textBox2.Text + "_TotalSamples=" + Fram_Write_SampleAdr.ToString() +
                        "_StartSample=" + this.Fram_Read_SampleAdr.ToString() + "_Sens_Data.csv";
                } else {
                    FileDialog.FileName = DateTime.Now.ToShortDateString().Replace('/', '-') + "_" + dateiNameZeitstempel +
                        "_ChanCount=" + this.Active_Channel_Count.ToString() +
                        "_Tfs=" + this.Total_Samplerate.ToString("F2") + "_Cfs=" + this.Channel_Samplerate.ToString("F2") +"_FileSamples=" +
                        textBox2.Text + "_TotalSamples=unknown" + "_StartSample=" + this.Fram_Read_SampleAdr.ToString() + "_Sens_Data.csv";
                }

                if (FileDialog.ShowDialog() == DialogResult.OK) {
                    CurrentSavedFilename = FileDialog.FileName;
                } else { return; }      //alternativ abbrechen

                // Yes clears the read pointer to 0 before reading, No continues from the current
                // position, and Cancel returns without starting a worker.
                if (Fram_Read_SampleAdr != 0) {
                    DialogResult MyResult = MessageBox.Show(
                        "Achtung der Fram-Lesepointer (\"Fram_Read_SampleAdr\" @Reg#758/759) steht auf " + Fram_Read_SampleAdr.ToString() +
                        ". Es würde von dieser Speicherposition WEITER gelesen werden.\r\n\r\n" +
                        "Soll stattdessen von Beginn des Frams bzw. der Aufzeichnung gelesen werden und der Lesepointer zuvor auf 0 zurückgesetzt werden?", 
                        "Frage", 
                        MessageBoxButtons.YesNoCancel, 
                        MessageBoxIcon.Question);

                    if (MyResult == DialogResult.Cancel) return;
                    if (MyResult == DialogResult.Yes) {
                        // lösche Fram Lesepointer/Read_SampleAdr
                        ushort Adr = 758;
                        // The 32-bit zero is split into two registers and written with two
                        // single-register writes to 758 and 759. If the first write fails the
                        // second is not sent, and either failure returns before the worker starts.
                        ushort[] uintReg = GenericModbusFunction.Uint32ToRegs(0);
                        F06_WriteHoldingReg FunctionOut = new F06_WriteHoldingReg(SlaveAdr, Adr, uintReg[0]);
                        if (this.ModBus.SendRequest(FunctionOut, 2000) == true) {
                            FunctionOut = new F06_WriteHoldingReg(SlaveAdr, (ushort)(Adr + 1), uintReg[1]);
                            if (!this.ModBus.SendRequest(FunctionOut, 2000)) {
                                MessageBox.Show("Konnte FRAM Lesepointer nicht schreiben!! Abbruch!");
                                return;
                            }
                        } else {
                            MessageBox.Show("Konnte FRAM Lesepointer nicht schreiben!! Abbruch!");
                            return;
                        }

                    }
                }
                
                // Any earlier worker gets a cancel request before it is replaced. After a cancel the
                // button stays disabled until the old worker has finished.
                if (bw != null) {
                    if (bw.IsBusy == true) {
                        bw.CancelAsync();
                    }
                }
                // A fresh worker for each transfer; the count text is passed as the argument, so
                // the worker never reads the text box from its own thread.
                bw = new System.ComponentModel.BackgroundWorker();
                bw.WorkerReportsProgress = true;
                bw.WorkerSupportsCancellation = true;
                bw.DoWork += new DoWorkEventHandler(bw_DoWork);
                bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
                bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
                bw.RunWorkerAsync(textBox2.Text);
                // From now on the next click takes the cancel path.
                this.button1.Text = ButtonCancelText;
            } else {                        // cancel progress
                // CancelAsync only requests cancellation; the worker checks for it after each
                // chunk, so the request in progress still finishes.
                if (bw != null) {
                    if (bw.IsBusy == true) {
                        bw.CancelAsync();
                    }
                }
                this.button1.Text = ButtonStartText;
                // Disabled until the cancelled worker has finished, so that no second one is started.
                this.button1.Enabled = false;
            }
        }

        /// <summary>
        /// Runs on the UI thread; bw_DoWork computes the percentage as SamplesGot /
        /// ToReadSampleCount * 100, so the value stays between 0 and 100.
        /// </summary>
        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e) {
            progressBar1.Value = e.ProgressPercentage;
            if (e.UserState != null) this.label2.Text = (string)e.UserState;
      }

        private void setActiveChannels() {
            for (int i = 0; i < MaxChannelCount; i++) {
            } 
        }

        /// <summary>
        /// Puts the button back into start mode and enables it again, then rereads the FRAM info so
        /// the read pointer and counts shown match the state after the transfer.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            this.button1.Text = ButtonStartText;
            this.button1.Enabled = true;
            updateDialogData();
            // The completion message is skipped on cancel and also after a failed request, because
            // both of those paths set e.Cancel. An exception in the worker is shown as an error.
            if (e.Error != null) {
                MessageBox.Show("Fehler beim Auslesevorgang: " + e.Error.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } else if (e.Cancelled!=true){
                MessageBox.Show("Auslesevorgang abgeschlossen", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Runs on the worker thread. It reads the requested number of floats from register 798 in
        /// chunks of at most 62, two registers per sample, and keeps them in memory. Only after all
        /// chunks have arrived are they written as CSV, so an aborted run leaves no partial data in
        /// the file, which is then deleted.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e) {
            BackgroundWorker worker = sender as BackgroundWorker;
            const ushort ROOT_NONVOL_CMD_REG = 798;           // 2 Registersignal memory read X Samples, FIFO

            // lese KOMPLETTES Sensor Fram aus! + Speicher mit Zeitstempel im Filename ab:
            uint ToReadSampleCount;

            try {
                // A non-numeric argument falls back to 4096 samples instead of failing.
                ToReadSampleCount = Convert.ToUInt32(e.Argument);
            } catch {
                ToReadSampleCount = 4096;  //Auto 4k Blöcke, da Logger APP in 4k SRAM's abspeichert
            }
            // A count of 0 returns before the timer or the file is created. The click handler
            // already rejects 0, and hands the text of textBox2 on as the argument.
            if (ToReadSampleCount==0) return; // auch bei 1 ok !
            
            // The timer fires on a thread-pool thread every 10 s to update SamplesPerSec;
            // disposing it at the end of the using block stops further ticks.
            System.Timers.Timer HzTimer = new System.Timers.Timer();
            // Hook up the Elapsed event for the timer. 
            HzTimer.Elapsed += new System.Timers.ElapsedEventHandler(HzTimer_Elapsed);
            HzTimer.Interval = 10000;  // Set the Interval
            HzTimer.Enabled=true;

            Stopwatch sw = Stopwatch.StartNew();

            using (HzTimer)
            using (StreamWriter outputFile = new StreamWriter(CurrentSavedFilename)) {

                outputFile.AutoFlush = true;    //schreibe immer jede Zeile zeitgleich raus

                List<float> RecievedSamples = new List<float>();
                uint RequestReadSamples = 0;
                SamplesGot = 0;
                LastSekSamplesGot=0;
                uint SamplesToRequest= 0;

                while (SamplesGot < ToReadSampleCount) {
                    RequestReadSamples++;

                    // Example: 150 samples are requested as 62, 62 and then 26, and each chunk
                    // asks for twice that many registers.
                    SamplesToRequest=ToReadSampleCount - SamplesGot;
                    
                    // max. 62 Samples pro Anfrage:
                    if (SamplesToRequest > 62 /* 124 Reg = 248 Bytes*/) SamplesToRequest = 62;
                    
                    F03_ReadHoldingRegs FunctionOut = new F03_ReadHoldingRegs(SlaveAdr, ROOT_NONVOL_CMD_REG, (ushort)(SamplesToRequest * 2));
                    if (ModBus.SendRequest(FunctionOut, 1000) == true) {
                        // empfangene Bytes aneinanderhängen:
                        for (int SampleReadIdx = 0; SampleReadIdx < SamplesToRequest; SampleReadIdx++) {
                            // Each sample is built from two consecutive registers combined into a
                            // float.
                            RecievedSamples.Add(GenericModbusFunction.FloatFromRegs(FunctionOut.ReceivedRegContents[SampleReadIdx * 2], FunctionOut.ReceivedRegContents[(SampleReadIdx * 2) + 1]));
                        }
                        SamplesGot += SamplesToRequest;
                    }else{
						e.Result=false;
                        e.Cancel = true;
						outputFile.Close(); //schließe zuvor File bevor es gelöscht werden kann!
						File.Delete(CurrentSavedFilename);	//lösche file > exception
                        return;
                    }

                    // Cancellation is checked only after a chunk has been stored, so one more
                    // request can follow a cancel click.
                    if (worker.CancellationPending == true) {
                        e.Result = false;
                        e.Cancel = true;
                        outputFile.Close();         //schließe zuvor File bevor es gelöscht werden kann!
                        File.Delete(CurrentSavedFilename);  //lösche file > exception
                        return;
                    }

                    if (SamplesPerSec != 0.0) {
                        // Example: 124 of 500 samples gives (124 / 500) * 100 = 24.8, truncated to
                        // 24 percent.
                        worker.ReportProgress((int)(((float)SamplesGot / ToReadSampleCount) * 100), "(" + String.Format("{0:mm\\:ss}", sw.Elapsed) + ") Samples: " + SamplesGot.ToString() + "/" +
                            ToReadSampleCount + " Rate: " + SamplesPerSec.ToString("F0") +
                            "Hz ");
                    } else {
                        worker.ReportProgress((int)(((float)SamplesGot / ToReadSampleCount) * 100), "(" + String.Format("{0:mm\\:ss}", sw.Elapsed) + ") Samples: " + SamplesGot.ToString() + "/" +
                                ToReadSampleCount + " Rate: ? ");
                    }
                }

                // alle gepufferten Samples in CSV umwandeln + abspeichern:
                string LineSave = "";
                int Sample = 0;
                // Each line has one slot per channel, the active ones filled with the next samples
                // in order. No line is written once the samples are used up; with no channel active
                // the loop still ends after ToReadSampleCount lines.
                for (int SampleIdx=0; (SampleIdx < ToReadSampleCount) && (Sample < ToReadSampleCount); SampleIdx++) {
                    // Achtung: aktive Kanäle anhänge bzw. skippen wenn nicht aktiv / auslesen aktiv!
                    for (int Kanal = 0; Kanal < MaxChannelCount; Kanal++) {
                        if ((Active_Channel[Kanal] == true) && (Sample < ToReadSampleCount)) {
                            // F8 formatting uses the current culture, so the decimal separator
                            // follows the machine's settings.
                            LineSave += RecievedSamples[Sample].ToString("F8") + ";";
                            Sample++;                       // weiterzählen
                        } else {
                            LineSave += ";";                // füge nur ";" an
                        }
                    }
                    outputFile.WriteLine(LineSave);
                    LineSave = "";
                }
                outputFile.Close();
            }
            
            e.Result = true;
        }

        /// <summary>
        /// Example: 1240 samples at the previous tick and 1860 now give (1860 - 1240) / 10 = 62 Hz.
        /// </summary>
        void HzTimer_Elapsed(object sender, ElapsedEventArgs e) {
            //Rate update jede 10s
            SamplesPerSec = (SamplesGot - LastSekSamplesGot) / (10.0);
            LastSekSamplesGot = SamplesGot;
        }

        /// <summary>
        /// Closing only requests cancellation and does not wait; the worker deletes its file once
        /// it sees the request after its current chunk.
        /// </summary>
        private void SaveFramDialog_FormClosing(object sender, FormClosingEventArgs e) {
            if (bw != null) {
                if (bw.IsBusy == true) {
                    bw.CancelAsync();
                }
            }
        }
    }
}
