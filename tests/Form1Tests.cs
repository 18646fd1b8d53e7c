/*
 * xUnit tests drive Form1 through reflection: they read its private controls by field name, set
 * the port and ID, and invoke its private click handler directly. Press starts a 100 ms WinForms
 * timer before the click, so the tick can fire inside the handler's modal message box loop, read
 * the box's text and close it, letting the handler return. The tests compare that text with the
 * outcomes of a good write, a bad ID and a missing port.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Simple_Tuner.Tests
{
    // Run under stubs/serial-device, whose stand-in drive answers on /dev/ttyUSB0.
    public class Form1Tests
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        static T Control<T>(Form1 form, string name)
        {
            // Throws if Form1 has no field of that name or its value is not a T.
            return (T)typeof(Form1).GetField(name, Private).GetValue(form);
        }

        // Picks the port, types the ID and presses "Alias ID"; returns what the message box said, and closes it.
        static string Press(string port, string id)
        {
            using (var form = new Form1())
            using (var timer = new Timer { Interval = 100 })
            {
                var ports = Control<ComboBox>(form, "SerialportNO");
                if (!ports.Items.Contains(port))
                {
                    ports.Items.Add(port);
                }
                ports.SelectedItem = port;
                Control<TextBox>(form, "textBox1").Text = id;
                string shown = null;
                timer.Tick += (sender, e) =>
                {
                    // ToList copies the open forms first, because closing a box changes
                    // Application.OpenForms while it is being enumerated.
                    foreach (Form box in Application.OpenForms.Cast<Form>().ToList().Where(f => f.GetType().Name == "MessageBoxForm"))
                    {
                        shown = (string)box.GetType().GetField("msgbox_text", Private).GetValue(box);
                        box.Close();
                    }
                };
                timer.Start();
                // Blocks until the handler returns; if it showed no box, shown stays null.
                typeof(Form1).GetMethod("Connect_Button_Click", Private).Invoke(form, new object[] { null, EventArgs.Empty });
                return shown;
            }
        }

        [Fact]
        public void StartListsTheSerialPorts()
        {
            using (var form = new Form1())
            {
                var ports = Control<ComboBox>(form, "SerialportNO");
                Assert.Contains("/dev/ttyUSB0", ports.Items.Cast<string>());
                Assert.NotNull(ports.SelectedItem);
            }
        }

        [Fact]
        public void AliasIdIsWrittenAndReadBack()
        {
            Assert.Equal("Modification completed! It will take effect after power cycling!", Press("/dev/ttyUSB0", "7"));
        }

        [Theory]
        [InlineData("/dev/ttyUSB0", "0", "ID range: 1 ~ 65535")]
        [InlineData("/dev/ttyUSB0", "abc", "Modification failed. Please try again after power cycling!")]
        [InlineData("/dev/ttyNoSuchPort", "7", "Error: ")]
        public void ChecksSayWhatIsWrong(string port, string id, string message)
        {
            // Only the start is compared, so any text after each expected prefix may vary.
            Assert.StartsWith(message, Press(port, id));
        }
    }
}
