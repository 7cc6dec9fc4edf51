/*
 * Runs ModbusMaster and SaveFramDialog over UDP/IPv6 against the ModbusDevice program at
 * DeviceAddress, each test on the one UI thread that UserAtScreen keeps. ShowDialog opens a
 * master, lets the test set device registers, queues the user's steps with Act and then runs the
 * dialog modally until a step closes it. The tests share the device's read pointer in 758/759 and
 * its bitmask in 755, so tests that depend on the pointer set it first, and ShowDialog puts 755
 * back to 5; the collection attribute has xUnit run the tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ModbusDemo;
using ModbusLib;
using ModbusLib.Functions;
using Xunit;
using static ModbusTests.UserAtScreen;

namespace ModbusTests
{
    /// <summary>
    /// The UDP jobs against the device stand-in, which holds 1000 samples (sample k = k/2) on channels 0 and 2.
    /// </summary>
    [Collection("Device")]
    public class DeviceTests
    {
        /// <summary>
        /// Fails the test unless the device echoes the write within the timeout passed to
        /// SendRequest.
        /// </summary>
        static void Write(ModbusMaster ModBus, ushort reg, ushort value)
        {
            Assert.True(ModBus.SendRequest(new F06_WriteHoldingReg(1, reg, value), 2000));
        }

        /// <summary>
        /// Shows SaveFramDialog as Program.Main does, after prepare, and asserts that every step was taken.
        /// </summary>
        static void ShowDialog(Action<ModbusMaster> prepare, params Func<Form, bool>[] steps)
        {
            OnUiThread(() =>
            {
                ModbusMaster ModBus = OpenMaster();
                try
                {
                    prepare(ModBus);
                    // Act has to start its timer before Application.Run, which blocks until the
                    // dialog closes; the ticks run inside that message loop and answer each dialog
                    // in turn, and Assert.Empty then shows that no step was still waiting.
                    List<Func<Form, bool>> left = Act(steps);
                    Application.Run(new SaveFramDialog(ModBus, 1));
                    Assert.Empty(left);
                }
                finally
                {
                    // Channels 0 and 2 again, for the tests after this one.
                    ModBus.SendRequest(new F06_WriteHoldingReg(1, 755, 5), 2000);
                    ModBus.CloseSocket();
                }
            });
        }

        [Fact]
        public void ModbusMaster_ReadsWritesAndTimesOutOverIPv6()
        {
            OnUiThread(() =>
            {
                ModbusMaster ModBus = OpenMaster();
                F03_ReadHoldingRegs info = new F03_ReadHoldingRegs(1, 750, 10);
                Assert.True(ModBus.SendRequest(info, 2000));
                List<ushort> r = info.ReceivedRegContents;
                // Registers are read low word first: 750/751 hold the total rate 1000, 752/753 the
                // channel rate 1000/2 = 500 because bitmask 5 sets bits 0 and 2, 754 that count 2,
                // 755 the mask 5 and 756/757 the 1000 stored samples.
                Assert.Equal(1000.0f, GenericModbusFunction.FloatFromRegs(r[0], r[1]));
                Assert.Equal(500.0f, GenericModbusFunction.FloatFromRegs(r[2], r[3]));
                Assert.Equal(new ushort[] { 2, 5 }, r.GetRange(4, 2));
                Assert.Equal(1000u, GenericModbusFunction.Uint32FromRegs(r[6], r[7]));

                Write(ModBus, 758, 7);
                // A reply that comes after its request has timed out is not taken for the next one's.
                while (ModBus.SendRequest(new F03_ReadHoldingRegs(1, 750, 10), 0)) { }
                // The loop ends on the first request that timed out with timeout 0; the pause lets
                // its late reply arrive, and the next read must still return the pointer 7 written
                // above rather than the ten registers from 750.
                Thread.Sleep(500);
                F03_ReadHoldingRegs pointer = new F03_ReadHoldingRegs(1, 758, 2);
                Assert.True(ModBus.SendRequest(pointer, 2000));
                Assert.Equal(new ushort[] { 7, 0 }, pointer.ReceivedRegContents);

                Assert.False(ModBus.SendRequest(new F03_ReadHoldingRegs(2, 750, 10), 500));
                // CloseSocket runs on a task so that a hang fails the assertion after 5000 ms
                // instead of blocking the UI thread.
                Assert.True(Task.Run(() => ModBus.CloseSocket()).Wait(5000));
            });
        }

        [Fact]
        public void SaveFramDialog_ShowsTheFramInfo()
        {
            string info = null, count = null;
            ShowDialog(ModBus => { Write(ModBus, 758, 3); Write(ModBus, 759, 0); },
                f =>
                {
                    if (!(f is SaveFramDialog)) return false;
                    info = f.Controls.Find("textBox1", true)[0].Text;
                    count = f.Controls.Find("textBox2", true)[0].Text;
                    f.Close();
                    return true;
                });
            // The rates go through ToString("F2") so the expected text uses the current culture's
            // decimal separator; the pointer 3 from prepare shows as Fram_Read_SampleAdr, and
            // bitmask 5 lists CH0 and CH2.
            Assert.Equal("Total_Samplerate: " + 1000.0f.ToString("F2") + " Hz\r\nChannel_Samplerate: " + 500.0f.ToString("F2") +
                " Hz\r\n(known) Stored Samples: 1000\r\nFram_Read_SampleAdr: 3\r\nActive_Channel_Count: 2 --> \r\nCH0,CH2", info);
            Assert.Equal("1000", count);
        }

        [Fact]
        public void SaveFramDialog_RejectsAZeroOrNonNumericSampleCount()
        {
            // A file dialog in between would leave the next message box unanswered, and the test fails.
            ShowDialog(ModBus => { },
                f => f is SaveFramDialog && Do(() => TypeAndClick(f, "textBox2", "0", "button1")),
                AnswerMessage("Fehler", "Bitte Sampleanzahl != 0 angeben!", DialogResult.OK),
                f => f is SaveFramDialog && Do(() => TypeAndClick(f, "textBox2", "abc", "button1")),
                AnswerMessage("Fehler", "Sampleanzahl inkorrekt!", DialogResult.OK),
                f => f is SaveFramDialog && Do(f.Close));
        }

        [Fact]
        public void SaveFramDialog_SavesAllSamplesFromZeroAndFollowsANewBitmask()
        {
            string first = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            string second = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            ModbusMaster master = null;
            // These steps hold no state, so the same instances serve both saves; after Yes to the
            // read pointer question both files start at sample 0, although prepare set the pointer
            // to 7.
            Func<Form, bool> yes = AnswerMessage("Frage", "Achtung der Fram-Lesepointer", DialogResult.Yes);
            Func<Form, bool> done = AnswerMessage("Info", "Auslesevorgang abgeschlossen", DialogResult.OK);
            try
            {
                // The read pointer is not 0, and the bitmask changes to channel 1 after the dialog has read it.
                ShowDialog(ModBus => { master = ModBus; Write(ModBus, 758, 7); Write(ModBus, 759, 0); },
                    f => f is SaveFramDialog && Do(() => { Write(master, 755, 2); TypeAndClick(f, "textBox2", "100", "button1"); }),
                    AnswerSaveFile(first), yes, done,
                    f => f is SaveFramDialog && Do(() => TypeAndClick(f, "textBox2", "100", "button1")),
                    AnswerSaveFile(second), yes, done,
                    // A file that can't be created is reported as an error.
                    f => f is SaveFramDialog && Do(() => TypeAndClick(f, "textBox2", "100", "button1")),
                    AnswerSaveFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "x.csv")), yes,
                    AnswerMessage("Fehler", "Fehler beim Auslesevorgang", DialogResult.OK),
                    f => f is SaveFramDialog && Do(f.Close));

                // The first save still lays out CH0 and CH2, from bitmask 5 read when the dialog
                // opened: 100 samples make 50 rows, sample 2k = k in column 0 and sample 2k+1 = k
                // + 0.5 in column 2, so row 3 holds 3 and 3.5 in its eight columns.
                Assert.Equal(Enumerable.Range(0, 50).Select(k => k.ToString("F8") + ";;" + (k + 0.5f).ToString("F8") + ";;;;;"), File.ReadAllLines(first));
                // By the second save the dialog has taken up bitmask 2, so all 100 samples go to
                // column 1, row k holding k/2.
                Assert.Equal(Enumerable.Range(0, 100).Select(k => ";" + (k / 2.0f).ToString("F8") + ";;;;;;"), File.ReadAllLines(second));
            }
            finally
            {
                // File.Delete does not throw for a missing file, so cleanup also works when a save
                // failed.
                File.Delete(first);
                File.Delete(second);
            }
        }

        /// <summary>
        /// Lets a step run a void action and count as taken; the &amp;&amp; before it keeps the
        /// action from running while another form is on top.
        /// </summary>
        static bool Do(Action action)
        {
            action();
            return true;
        }
    }
}
