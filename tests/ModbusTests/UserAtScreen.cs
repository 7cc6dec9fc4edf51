using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using ModbusLib;

namespace ModbusTests
{
    /// <summary>
    /// Plays the user of the program against the device stand-in (stubs/device-net.sh): under Mono each modal
    /// dialog, message boxes and the file dialog included, is a form in Application.OpenForms, which a Windows
    /// Forms timer answers as a user would.
    /// </summary>
    static class UserAtScreen
    {
        public static readonly IPAddress DeviceAddress = IPAddress.Parse("fd00:4d42::2");
        public const int DevicePort = 20000;
        public const string AdapterName = "veth-modbus";

        static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();

        /// <summary>
        /// One thread runs all dialogs, as Program.Main's does: Mono's Windows Forms hands the BackgroundWorker's
        /// events to the thread that first showed a form.
        /// </summary>
        static UserAtScreen()
        {
            Thread thread = new Thread(() =>
            {
                foreach (Action work in UiWork.GetConsumingEnumerable()) work();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Runs the steps on the dialogs' thread and hands on what they throw; steps that hang for a minute fail
        /// the test.
        /// </summary>
        public static void OnUiThread(Action steps)
        {
            ExceptionDispatchInfo error = null;
            ManualResetEventSlim finished = new ManualResetEventSlim();
            UiWork.Add(() =>
            {
                try { steps(); }
                catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
                finally { finished.Set(); }
            });
            if (!finished.Wait(60000)) throw new TimeoutException("Dialog blieb offen: " + TopForm()?.Text);
            if (error != null) error.Throw();
        }

        static Form TopForm()
        {
            return Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
        }

        /// <summary>
        /// Takes the steps in order: on each tick the form on top is offered to the current step until it
        /// returns true. Returns the steps not yet taken.
        /// </summary>
        public static List<Func<Form, bool>> Act(params Func<Form, bool>[] steps)
        {
            List<Func<Form, bool>> left = steps.ToList();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                Form top = TopForm();
                if (top != null && left[0](top)) left.RemoveAt(0);
                if (left.Count == 0) timer.Stop();
            };
            timer.Start();
            return left;
        }

        /// <summary>
        /// Creates the master as Program.Main does; the adapter dialog is answered with veth-modbus and OK.
        /// </summary>
        public static ModbusMaster OpenMaster()
        {
            List<Func<Form, bool>> left = Act(f =>
            {
                if (!(f is NetworkAdapterSelectorForm)) return false;
                Find<ComboBox>(f, c => true).SelectedItem = AdapterName;
                Find<Button>(f, b => b.Text == "OK").PerformClick();
                return true;
            });
            ModbusMaster ModBus = new ModbusMaster(DeviceAddress, DevicePort);
            Xunit.Assert.Empty(left);
            return ModBus;
        }

        public static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                T found = c as T;
                if (found != null && match(found)) return found;
                found = Find(c, match);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Types the text into the named box and clicks the named button once the current tick is over.
        /// </summary>
        public static void TypeAndClick(Form f, string box, string text, string button)
        {
            f.Controls.Find(box, true)[0].Text = text;
            Button b = (Button)f.Controls.Find(button, true)[0];
            f.BeginInvoke((Action)b.PerformClick);
        }

        /// <summary>
        /// Answers a message box with this caption and text.
        /// </summary>
        public static Func<Form, bool> AnswerMessage(string caption, string text, DialogResult answer)
        {
            return f =>
            {
                FieldInfo message = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (message == null || f.Text != caption || !((string)message.GetValue(f)).StartsWith(text)) return false;
                f.DialogResult = answer;
                return true;
            };
        }

        /// <summary>
        /// Answers the save file dialog with this path, typed into its file name box.
        /// </summary>
        public static Func<Form, bool> AnswerSaveFile(string path)
        {
            return f =>
            {
                ComboBox name = Find<ComboBox>(f, c => c.Text.EndsWith("_Sens_Data.csv"));
                if (name == null) return false;
                name.Text = path;
                Button save = Find<Button>(f, b => b.Text.Replace("&", "") == "Save");
                f.BeginInvoke((Action)save.PerformClick);
                return true;
            };
        }
    }
}
