// The program's start on the phone stand-in: runs Photo2Cloud.WP.App with the cloud stand-in,
// shows each screen as text and reads typed commands (see README.md).
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Photo2Cloud.BL;
using Photo2Cloud.Core;
using Photo2Cloud.Core.Interfaces;
using Photo2Cloud.Core.Models.Structures;

namespace PhoneHost
{
    public static class Program
    {
        private const string Help = "commands: show | do NAME [ARG] | set NAME VALUE | pick LIST INDEX | back | browse [deny] | open PAGE [ARG] | wait [SECONDS] | device network|wifi|power on|off | quit";

        public static int Main(string[] args)
        {
            using (Phone phone = Phone.Boot())
            {
                Console.WriteLine("Photo2Cloud on the phone stand-in" + (phone.Cloud != null ? "; cloud stand-in at " + phone.Cloud.BaseUrl : ""));
                Console.WriteLine(Help);
                Quiet(phone);
                object shown = null;
                while (true)
                {
                    if (!ReferenceEquals(phone.Screen, shown))
                    {
                        shown = phone.Screen;
                        Console.Write(Describe(phone));
                    }
                    Console.Write("> ");
                    string line = Console.ReadLine();
                    if (line == null || line.Trim() == "quit")
                        return 0;
                    string[] words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0)
                        continue;
                    try
                    {
                        Run(phone, words);
                        Quiet(phone);
                    }
                    catch (Exception ex)
                    {
                        while (ex.InnerException != null)
                            ex = ex.InnerException;
                        Console.WriteLine("! " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Waits, as a user looks at the phone, until the screen has stayed the same and not busy
        /// for half a second (at most 30 seconds), so that typed commands act on what they see.
        /// </summary>
        private static void Quiet(Phone phone)
        {
            object screen = null;
            DateTime still = DateTime.Now, end = DateTime.Now.AddSeconds(30);
            while (DateTime.Now < end)
            {
                bool busy = false;
                object now = null;
                phone.Ui(() =>
                {
                    now = phone.Screen;
                    PropertyInfo property = now == null ? null : now.GetType().GetProperty("IsBusy");
                    busy = property != null && property.PropertyType == typeof(bool) && (bool)property.GetValue(now);
                });
                if (busy || !ReferenceEquals(now, screen))
                {
                    if (!ReferenceEquals(now, screen))
                        Describe(phone); // as the page's bindings read the new screen
                    screen = now;
                    still = DateTime.Now;
                }
                else if (DateTime.Now - still > TimeSpan.FromMilliseconds(500))
                    return;
                System.Threading.Thread.Sleep(50);
            }
        }

        private static void Run(Phone phone, string[] words)
        {
            string arg1 = words.Length > 1 ? words[1] : null;
            string arg2 = words.Length > 2 ? words[2] : null;
            switch (words[0])
            {
                case "show": Console.Write(Describe(phone)); break;
                case "do": phone.Do(arg1, arg2); break;
                case "set": phone.Set(arg1, arg2 ?? ""); break;
                case "pick": phone.Pick(arg1, int.Parse(arg2)); break;
                case "back": phone.Back(); break;
                case "browse": phone.Browse(arg1 == "deny"); break;
                case "open": phone.Open(arg1, arg2); break;
                case "wait":
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(arg1 == null ? 2 : double.Parse(arg1, System.Globalization.CultureInfo.InvariantCulture)));
                    phone.Settle();
                    break;
                case "device":
                    bool on = arg2 == "on";
                    if (arg1 == "network") PhoneStandIn.Device.NetworkAvailable = on;
                    else if (arg1 == "wifi") PhoneStandIn.Device.WiFiConnected = on;
                    else if (arg1 == "power") PhoneStandIn.Device.ExternalPower = on;
                    else throw new ArgumentException("device network|wifi|power on|off");
                    break;
                default: Console.WriteLine(Help); break;
            }
        }

        /// <summary>The current screen as text: its values, its lists with indexes and its commands.</summary>
        public static string Describe(Phone phone)
        {
            var text = new StringBuilder();
            phone.Ui(() =>
            {
                object screen = phone.Screen;
                text.AppendLine("== " + (screen == null ? "(nothing)" : screen.GetType().Name) + " ==");
                if (screen == null)
                    return;
                if (screen is FrameworkElement)
                {
                    foreach (FieldInfo field in screen.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                        .Where(f => typeof(FrameworkElement).IsAssignableFrom(f.FieldType)))
                        text.AppendLine("  " + field.Name + ": " + Control(field.GetValue(screen)));
                    return;
                }
                var commands = new System.Collections.Generic.List<string>();
                foreach (PropertyInfo property in screen.GetType().GetProperties())
                {
                    Type type = property.PropertyType;
                    if (typeof(ICommand).IsAssignableFrom(type))
                    {
                        commands.Add(property.Name.Substring(0, property.Name.Length - "Command".Length));
                        continue;
                    }
                    if (type == typeof(ICloudService) || type == typeof(ITransferService) || type == typeof(IMediaAlbumService) || property.GetIndexParameters().Length > 0)
                        continue;
                    object value;
                    try { value = property.GetValue(screen); }
                    catch (Exception ex) { value = "(" + (ex.InnerException ?? ex).GetType().Name + ")"; }
                    if (value is IEnumerable && !(value is string))
                    {
                        text.AppendLine("  " + property.Name + ":");
                        int i = 0;
                        foreach (object item in (IEnumerable)value)
                            text.AppendLine("    [" + i++ + "] " + Item(item));
                    }
                    else
                        text.AppendLine("  " + property.Name + ": " + Item(value));
                }
                text.AppendLine("  commands: " + string.Join(", ", commands));
            });
            return text.ToString();
        }

        private static string Item(object item)
        {
            if (item is ICloudProvider)
                return ((ICloudProvider)item).Name;
            if (item is Account)
                return ((Account)item).Name + " (" + ((Account)item).Type + ")";
            if (item is Album)
            {
                Album album = (Album)item;
                return album.AlbumName + " -> " + album.FolderName + (album.DontSync ? " [don't sync]" : "") + (album.WifiOnly ? " [Wi-Fi only]" : "") + (album.ExternalPowerOnly ? " [external power only]" : "");
            }
            if (item is Item)
            {
                Item entry = (Item)item;
                return entry.Is_BackFolder ? "..." : entry.Name + (entry.Is_Folder ? "/" : "  " + entry.Bytes + " bytes");
            }
            if (item is MediaAlbum)
                return ((MediaAlbum)item).Name + " " + ((MediaAlbum)item).CountString;
            if (item is AlbumContent)
            {
                AlbumContent content = (AlbumContent)item;
                return content.UploadName + (content.Sent ? (content.SentError ? " error: " + content.ErrorMessage : " sent " + content.SentDateTime.ToString("g")) : content.InQueue ? " in queue" : " to send");
            }
            if (item is TransferItem)
            {
                TransferItem transfer = (TransferItem)item;
                return transfer.TransferStatus + " " + transfer.BytesSent + "/" + transfer.TotalBytesToSend + " bytes";
            }
            return item == null ? "" : item.ToString();
        }

        private static string Control(object control)
        {
            if (control == null)
                return "";
            var text = new StringBuilder(control.GetType().Name);
            foreach (string name in new[] { "Visibility", "Text", "IsChecked", "SelectedIndex", "SelectedItem", "Value" })
            {
                PropertyInfo property = control.GetType().GetProperty(name);
                if (property != null)
                    text.Append(" " + name + "=" + property.GetValue(control));
            }
            return text.ToString();
        }
    }
}
