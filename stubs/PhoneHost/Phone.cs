// Stand-in for the phone that runs the app: it starts the cloud stand-in (unless
// PHOTO2CLOUD_CLOUD names one), points the web stack at it, creates Photo2Cloud.WP.App on the UI
// thread, raises Launching, and acts for the user: commands, taps on list items, text, the back
// key, the sign-in browser and the phone's pages. The console start and the tests share it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Phone.BackgroundTransfer;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Cirrious.MvvmCross.ExtensionMethods;
using Cirrious.MvvmCross.Interfaces.ServiceProvider;
using Photo2Cloud.BL;
using Photo2Cloud.Core;
using Photo2Cloud.Core.Interfaces;
using Photo2Cloud.Core.Models.Structures;
using Photo2Cloud.Core.ViewModels;
using PhoneStandIn;

namespace PhoneHost
{
    public sealed class Phone : IDisposable
    {
        private readonly List<string> messages = new List<string>();

        public CloudServer.Server Cloud { get; private set; }
        public Photo2Cloud.WP.App App { get; private set; }

        /// <summary>Every text that the phone has shown since the start.</summary>
        public List<string> Messages
        {
            get { lock (messages) return messages.ToList(); }
        }

        /// <summary>The current screen: a view model or a phone page.</summary>
        public object Screen
        {
            get { return App.RootFrame.Content; }
        }

        /// <summary>For tests: new app data (XDG_DATA_HOME) and a cloud stand-in of its own.</summary>
        public static Phone Start()
        {
            string data = Path.Combine(Path.GetTempPath(), "p2c-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Environment.SetEnvironmentVariable("PHOTO2CLOUD_PICTURES", Path.Combine(data, "Pictures"));
            return new Phone(true);
        }

        /// <summary>For tests: the same phone started again, over the app data and cloud store of this one.</summary>
        public Phone Restart()
        {
            Dispose();
            return new Phone(true);
        }

        /// <summary>For the start command: the cloud stand-in unless PHOTO2CLOUD_CLOUD names a server.</summary>
        public static Phone Boot()
        {
            return new Phone(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PHOTO2CLOUD_CLOUD")));
        }

        private Phone(bool startCloud)
        {
            if (startCloud)
            {
                Cloud = CloudServer.Server.Start();
                Environment.SetEnvironmentVariable("PHOTO2CLOUD_CLOUD", Cloud.BaseUrl);
            }
            WebStack.Install();
            Device.Shown += OnShown;
            Ui(() =>
            {
                App = new Photo2Cloud.WP.App();
                App.RootFrame.Navigated += (s, e) => Loaded(e.Content);
            });
            Ui(() => PhoneApplicationService.Current.RaiseLaunching());
            Settle();
        }

        private void OnShown(string text)
        {
            lock (messages)
                messages.Add(text);
        }

        /// <summary>
        /// A view model that becomes current runs its LoadedCommand, as its view's Loaded would (the
        /// folder browser's view refreshed the folder instead).
        /// </summary>
        private static void Loaded(object screen)
        {
            ICommand loaded = Command(screen, "Loaded") ?? Command(screen, "RefreshFolder");
            if (loaded != null)
                loaded.Execute(null);
        }

        public T Get<T>() where T : class
        {
            return ((IMvxServiceConsumer<T>)(object)new Consumer<T>()).GetService<T>();
        }

        private sealed class Consumer<T> : IMvxServiceConsumer<T> where T : class
        {
        }

        /// <summary>Runs the action on the UI thread and waits for it.</summary>
        public void Ui(Action action)
        {
            if (Deployment.Current.Dispatcher.CheckAccess())
            {
                action();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    try { action(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null)
                throw new InvalidOperationException(error.Message, error);
        }

        /// <summary>Lets the UI thread finish what is queued on it.</summary>
        public void Settle()
        {
            for (int i = 0; i < 3; i++)
                Ui(() => { });
        }

        public bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                Settle();
                bool met = false;
                Ui(() => met = condition());
                if (met)
                    return true;
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(50);
            }
        }

        private static ICommand Command(object screen, string name)
        {
            PropertyInfo property = screen == null ? null : screen.GetType().GetProperty(name + "Command");
            return property == null ? null : property.GetValue(screen) as ICommand;
        }

        /// <summary>
        /// Runs the screen's NAME command (with the argument, converted to what the command takes),
        /// or calls its public method NAME with the item at index ARG of its list, or taps the
        /// page's button NAME.
        /// </summary>
        public void Do(string name, object arg = null)
        {
            Ui(() =>
            {
                object screen = Screen;
                ICommand command = Command(screen, name);
                if (command != null)
                {
                    command.Execute(Convert(arg, CommandParameter(command)));
                    return;
                }
                MethodInfo method = screen.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance);
                if (method != null && method.GetParameters().Length == 1)
                {
                    Type itemType = method.GetParameters()[0].ParameterType;
                    object item = arg is string ? Lists(screen).Select(l => l.Value).Where(l => l != null)
                        .Select(l => l.Cast<object>().ToList()).Where(l => l.Count > 0 && itemType.IsInstanceOfType(l[0]))
                        .Select(l => l[int.Parse((string)arg)]).First() : arg;
                    method.Invoke(screen, new[] { item });
                    return;
                }
                FieldInfo field = Field(screen, name);
                if (field == null)
                    throw new InvalidOperationException("No command, method or button named " + name + " on " + screen.GetType().Name);
                Tap(field.GetValue(screen));
            });
            Settle();
        }

        private static Type CommandParameter(ICommand command)
        {
            Type type = command.GetType();
            return type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object);
        }

        private static object Convert(object value, Type type)
        {
            if (value == null)
                return type == typeof(CancelEventArgs) ? new CancelEventArgs() : null;
            if (!(value is string) || type == typeof(string) || type == typeof(object))
                return value;
            string text = (string)value;
            if (type == typeof(Uri))
                return new Uri(text);
            if (type == typeof(DateTime?) || type == typeof(DateTime))
                return DateTime.Today.Add(TimeSpan.Parse(text));
            Type plain = Nullable.GetUnderlyingType(type) ?? type;
            return System.Convert.ChangeType(text, plain, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Sets a property of the screen, or the value of a page's control.</summary>
        public void Set(string name, string value)
        {
            Ui(() =>
            {
                object screen = Screen;
                PropertyInfo property = screen.GetType().GetProperty(name);
                object target = screen;
                if (property == null || !property.CanWrite)
                {
                    FieldInfo field = Field(screen, name);
                    if (field == null)
                        throw new InvalidOperationException("No property or control named " + name);
                    target = field.GetValue(screen);
                    property = new[] { "IsChecked", "SelectedIndex", "Value", "Text" }
                        .Select(p => target.GetType().GetProperty(p)).First(p => p != null && p.CanWrite);
                }
                property.SetValue(target, Convert(value, property.PropertyType));
            });
            Settle();
        }

        /// <summary>A tap on item INDEX of the screen's list LIST, or of a page's picker LIST.</summary>
        public void Pick(string list, int index)
        {
            Ui(() =>
            {
                object screen = Screen;
                FieldInfo picker = screen.GetType().GetProperty(list) == null ? Field(screen, list) : null;
                if (picker != null)
                {
                    ((System.Windows.Controls.Primitives.Selector)picker.GetValue(screen)).SelectedIndex = index;
                    return;
                }
                IList items = ((IEnumerable)screen.GetType().GetProperty(list).GetValue(screen)).Cast<object>().ToList();
                object item = items[index];
                ICommand selection = Command(screen, "SelectionChanged");
                PropertyInfo selectedIndex = screen.GetType().GetProperty("SelectedIndex");
                if (selection != null)
                    selection.Execute(new SelectionChangedEventArgs(new List<object>(), new List<object> { item }));
                else if (selectedIndex != null)
                    selectedIndex.SetValue(screen, index);
                else
                    screen.GetType().GetProperty("SelectedItem").SetValue(screen, item);
            });
            Settle();
        }

        /// <summary>The hardware back key: the screen's BackKeyPressCommand, else it closes.</summary>
        public void Back()
        {
            Ui(() =>
            {
                object screen = Screen;
                var args = new CancelEventArgs();
                if (screen is PhoneApplicationPage)
                {
                    screen.GetType().GetMethod("OnBackKeyPress", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(screen, new object[] { args });
                    if (!args.Cancel)
                        App.RootFrame.GoBack();
                    return;
                }
                ICommand back = Command(screen, "BackKeyPress");
                if (back != null)
                    back.Execute(CommandParameter(back) == typeof(CancelEventArgs) ? args : null);
                else
                    App.RootFrame.GoBack();
            });
            Settle();
        }

        /// <summary>
        /// The web browser of the sign-in screen: loads its Destination and reports each navigation
        /// to it until the screen closes. With deny the user presses the page's Deny button.
        /// </summary>
        public void Browse(bool deny = false)
        {
            object screen = Screen;
            AuthorizationViewModel signIn = screen as AuthorizationViewModel;
            if (signIn == null)
                throw new InvalidOperationException("The current screen has no browser");
            var browser = new WebBrowser();
            browser.Navigating += (s, e) =>
            {
                Ui(() => signIn.NavigatingCommand.Execute(e.Uri));
                Settle();
                if (!ReferenceEquals(Screen, signIn))
                    e.Cancel = true;
            };
            if (deny)
                browser.Navigate(new Uri(signIn.Destination), System.Text.Encoding.UTF8.GetBytes("choice=deny"), "Content-Type: application/x-www-form-urlencoded");
            else
                browser.Navigate(new Uri(signIn.Destination));
            Settle();
        }

        /// <summary>Opens one of the phone project's pages or controls (LiveTile takes its count).</summary>
        public void Open(string page, string arg = null)
        {
            Type type = typeof(Photo2Cloud.WP.App).Assembly.GetTypes()
                .Where(t => typeof(FrameworkElement).IsAssignableFrom(t))
                .FirstOrDefault(t => t.Name.StartsWith(page, StringComparison.OrdinalIgnoreCase));
            if (type == null)
                throw new InvalidOperationException("No page named " + page);
            Ui(() =>
            {
                object content = type.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(type) : Activator.CreateInstance(type, arg ?? "0");
                App.RootFrame.Navigate(content);
            });
            Settle();
        }

        private static FieldInfo Field(object screen, string name)
        {
            return screen.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        }

        private static void Tap(object button)
        {
            button.GetType().GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null).Invoke(button, null);
        }

        /// <summary>The screen's lists (properties holding a sequence), by name.</summary>
        internal static IEnumerable<KeyValuePair<string, IEnumerable>> Lists(object screen)
        {
            foreach (PropertyInfo property in screen.GetType().GetProperties())
            {
                if (property.PropertyType == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(property.PropertyType) || property.GetIndexParameters().Length > 0)
                    continue;
                IEnumerable value = null;
                try { value = property.GetValue(screen) as IEnumerable; } catch { }
                yield return new KeyValuePair<string, IEnumerable>(property.Name, value);
            }
        }

        /// <summary>
        /// Links an account of the given type as a user does, from the main screen: accounts, add,
        /// pick the provider, sign in, then save on the account screen (under the given name, else
        /// the provider's), and back to the main screen. Returns the saved account, or null when the
        /// sign-in failed.
        /// </summary>
        public Account LinkAccount(string type, bool deny = false, string name = null)
        {
            Do("Accounts");
            WaitFor(() => Screen is AccountsViewModel);
            Do("AddAccount");
            WaitFor(() => Screen is SelectTypeViewModel);
            int index = Get<ICloudService>().GetCloudProviders().FindIndex(p => p.Name == type);
            Pick("CloudProviders", index);
            if (!WaitFor(() => Screen is AuthorizationViewModel))
                return null;
            int shown = Messages.Count;
            Browse(deny);
            if (!WaitFor(() => Screen is AccountViewModel || Messages.Count > shown) || !(Screen is AccountViewModel))
                return null;
            Account account = Get<ICloudService>().Account;
            if (name != null)
                Set("AccountName", name);
            Do("Save");
            WaitFor(() => Screen is AccountsViewModel);
            Back();
            WaitFor(() => Screen is MainViewModel);
            return account;
        }

        /// <summary>
        /// Maps a device album to a cloud folder as a user does, from the main screen: the account,
        /// add mapping, the album, the destination (into each folder named), the options, save; then
        /// back to the main screen.
        /// </summary>
        public void Map(string accountName, string albumName, string[] folders, bool wifiOnly = false, bool externalPowerOnly = false, bool dontSync = false, bool overwrite = false)
        {
            Do("Accounts");
            WaitFor(() => Screen is AccountsViewModel && ((AccountsViewModel)Screen).Accounts.Count > 0);
            Pick("Accounts", ((AccountsViewModel)Screen).Accounts.FindIndex(a => a.Name == accountName));
            WaitFor(() => Screen is AccountViewModel);
            Do("AddAlbum");
            WaitFor(() => Screen is SelectAlbumViewModel && ((SelectAlbumViewModel)Screen).Albums != null);
            Pick("Albums", ((SelectAlbumViewModel)Screen).Albums.FindIndex(a => a.Name == albumName));
            if (((SelectAlbumViewModel)Screen).IsBrowserEnabled)
            {
                Do("SelectDestination");
                WaitFor(() => Screen is FolderBrowserViewModel && !((FolderBrowserViewModel)Screen).IsBusy);
                foreach (string folder in folders)
                {
                    Pick("Items", ((FolderBrowserViewModel)Screen).Items.FindIndex(i => i.Name == folder));
                    WaitFor(() => !((FolderBrowserViewModel)Screen).IsBusy);
                }
                Do("ConfirmFolder");
                WaitFor(() => Screen is SelectAlbumViewModel);
            }
            Set("WifiOnly", wifiOnly.ToString());
            Set("ExternalPowerOnly", externalPowerOnly.ToString());
            Set("DontSync", dontSync.ToString());
            Set("OverwriteExisting", overwrite.ToString());
            Do("SaveAlbum");
            WaitFor(() => Screen is AccountViewModel);
            Back();
            WaitFor(() => Screen is AccountsViewModel);
            Back();
            WaitFor(() => Screen is MainViewModel);
        }

        /// <summary>Puts a picture into an album of the phone's picture library (PHOTO2CLOUD_PICTURES).</summary>
        public static string AddPicture(string album, string name, DateTime date, int size = 2000)
        {
            string folder = Path.Combine(Environment.GetEnvironmentVariable("PHOTO2CLOUD_PICTURES"), album);
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, name);
            File.WriteAllBytes(file, Enumerable.Range(0, size).Select(i => (byte)(i * 7 + name.Length)).ToArray());
            File.SetLastWriteTime(file, date);
            return file;
        }

        /// <summary>Runs a cloud call and waits for the cloud service's first answer to it.</summary>
        public CloudAnswer Call(Action<ICloudService> start, int seconds = 30)
        {
            ICloudService service = Get<ICloudService>();
            var answer = new CloudAnswer();
            using (var done = new ManualResetEventSlim())
            {
                ItemsReceivedHandler items = (s, list, folderID, account, folderName) => { answer.Items = list; answer.FolderID = folderID; answer.FolderName = folderName; done.Set(); };
                FolderCreatedHandler created = (s, folder) => { answer.Created = folder; done.Set(); };
                AccountReadyHandler ready = (s, account) => { answer.Account = account; done.Set(); };
                ProviderErrorHandler error = (s, message) => { answer.Error = message; done.Set(); };
                service.ItemsReceived += items;
                service.FolderCreated += created;
                service.AccountReady += ready;
                service.ProviderError += error;
                ThreadPool.QueueUserWorkItem(a => start(service));
                done.Wait(TimeSpan.FromSeconds(seconds));
                service.ItemsReceived -= items;
                service.FolderCreated -= created;
                service.AccountReady -= ready;
                service.ProviderError -= error;
            }
            return answer;
        }

        /// <summary>Hands a transfer to the phone and waits until it has completed.</summary>
        public BackgroundTransferRequest Send(BackgroundTransferRequest request, int seconds = 30)
        {
            BackgroundTransferService.Add(request);
            WaitFor(() => request.TransferStatus == TransferStatus.Completed, seconds);
            return request;
        }

        public void Dispose()
        {
            Device.Shown -= OnShown;
            try { Get<ITransferService>().StopTransferService(); } catch { }
            // The app's timer outlives this phone in the process: its rebuilds must not reach the next phone's data.
            ((Photo2Cloud.Core.Models.TransferService)Get<ITransferService>()).RebuiltFinished = true;
            foreach (BackgroundTransferRequest request in BackgroundTransferService.Requests.ToList())
                BackgroundTransferService.Remove(request);
            if (Cloud != null)
                Cloud.Dispose();
        }
    }

    /// <summary>What the cloud service answered to one call.</summary>
    public sealed class CloudAnswer
    {
        public List<Item> Items;
        public string FolderID;
        public string FolderName;
        public string Created;
        public Account Account;
        public string Error;
    }
}
