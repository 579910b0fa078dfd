/*
 * Provides help texts and links for each integration, a panel that saves and reloads named Google
 * sheet connections, and a small activity journal that machines share through a synced folder.
 * SheetProfiles writes each connection as a JSON profile in the folder that Activity.Shared finds,
 * or in a local folder when none is found. The access token is encrypted for the current Windows
 * user and kept only on this machine. Each add, edit or delete of a profile goes to
 * Activity.Record, which queues one JSON event file locally and copies the queue into the shared
 * journal folder. Activity.Show merges local and shared events into a read-only grid and lets the
 * user pick the shared folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Static help data keyed by integration display name. Fields and Links use the same five keys, so
/// one key works for both lookups.
/// </summary>
internal static class IntegrationHelp {
    /// <summary>
    /// Each value is an array of help paragraphs, each describing one input, so the arrays have
    /// three, three, three, two and one entries.
    /// </summary>
    public static readonly Dictionary<string, string[]> Fields = new Dictionary<string, string[]> {
        { "1С", new[] {
            "Адрес сервиса OData — ссылка для чтения базы через интернет. Попросите администратора 1С прислать HTTPS-адрес публикации с окончанием /odata/standard.odata. Если базы на веб-сервере ещё нет, администратор публикует стандартный интерфейс OData и выбирает доступные объекты.",
            "Логин — имя отдельного пользователя информационной базы. Его выдаёт администратор 1С с правами чтения нужных справочников и документов.",
            "Пароль выдаёт администратор для этого же пользователя базы. Введите его здесь для проверки доступа."
        } },
        { "iiko", new[] {
            "ID приложения (appId) — номер интеграции. На портале разработчика iiko откройте карточку приложения вашей компании или зарегистрируйте новое.",
            "Секрет приложения (clientSecret) выдаётся при создании приложения на том же портале. Скопируйте его из карточки приложения или запросите у администратора интеграции.",
            "Ключ организации (apiKey) определяет, данные каких предприятий доступны. Администратор создаёт его в iikoWeb → Интеграции → API-ключи."
        } },
        { "Google Таблицы", new[] {
            "ID — часть адреса открытой таблицы между /d/ и /edit. В адресе docs.google.com/spreadsheets/d/ABC/edit идентификатором будет ABC.",
            "Диапазон состоит из имени вкладки и адресов ячеек. Пример для вкладки с пробелом в имени — 'Продажи за месяц'!A1:D50.",
            "Токен OAuth — временный ключ доступа от вашего Google-аккаунта. Для разовой проверки откройте Google OAuth Playground. На шаге 1 укажите https://www.googleapis.com/auth/spreadsheets.readonly и нажмите Authorize APIs. Войдите в аккаунт, которому доступна таблица. На шаге 2 нажмите Exchange authorization code for tokens и скопируйте Access token. Когда срок истечёт, получите новый."
        } },
        { "Точка", new[] {
            "Код клиента (customerCode) — идентификатор юрлица в банке. В списке Get Customers List найдите нужную компанию по реквизитам и возьмите её customerCode. Для списка клиентов требуется разрешение ReadCustomerData.",
            "Токен разрешает чтение счетов. Для собственных компаний уполномоченный сотрудник выпускает его в интернет-банке в разделе JWT-ключей с правом чтения счетов. Для стороннего юрлица нужен разрешённый этим клиентом доступ OAuth. Сверяйте выбранное юрлицо при каждой проверке."
        } },
        { "ДАЛИОН", new[] {
            "XML — файл документов, выгруженных для 1С:Бухгалтерии. В редакции УМ Лайт откройте Сервис → Обмен данными → Выгрузка в конфигурацию «Бухгалтерия предприятия». Выберите фирму и период, сохраните XML. В другой редакции уточните расположение выгрузки у администратора ДАЛИОН. Нажмите «Проверить XML выгрузки» и выберите сохранённый файл."
        } }
    };
    public static readonly Dictionary<string, string> Links = new Dictionary<string, string> {
        { "1С", "https://v8.1c.ru/upload/products/roznica/funkcionalnost/cash-mobile-doc.pdf#page=144" },
        { "iiko", "https://api.iiko.help/docs/concepts/authorization/" },
        { "Google Таблицы", "https://developers.google.com/oauthplayground/" },
        { "Точка", "https://developers.tochka.com/docs/tochka-api/algoritm-raboty-s-jwt-tokenom" },
        { "ДАЛИОН", "https://confluence.dalion.ru/dumlite/dokumentatsiya-dalion-upravlenie-magazinom-lajt/vygruzka-v-buhgalteriyu" }
    };
}
/// <summary>
/// Panel of named Google sheet connections bound to three text boxes owned by the caller. Selecting
/// an entry fills the boxes, and saving reads them back.
/// </summary>
internal sealed class SheetProfiles : FlowLayoutPanel {
        /// <summary>
        /// Machine-local folder. It holds the encrypted token files, and it also holds the profiles
        /// when no shared folder is found.
        /// </summary>
        private static readonly string Local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlmeraBrewery", "Google");
        /// <summary>
        /// Recomputed on every access, so once a shared folder is chosen, the next refresh and save
        /// use it without a restart.
        /// </summary>
        private static string Folder { get { return Path.Combine(Activity.Shared() ?? Local, "Подключения Google"); } }
        /// <summary>
        /// The caller's inputs are used by index: 0 is the sheet ID, 1 the range and 2 the token.
        /// The list needs at least three entries.
        /// </summary>
        private readonly List<TextBox> fields;
        /// <summary>
        /// Deserialization target for a profile file. Token is filled from the key file, never from
        /// the JSON.
        /// </summary>
        public sealed class Entry { public string Name { get; set; } public string Sheet { get; set; } public string Range { get; set; } public string Token { get; set; } }
        private sealed class Item { public string Id, Name; public override string ToString() { return Name; } }
        private readonly ComboBox choices = new ComboBox { Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox title = new TextBox { Width = 300 };
        private readonly Label status = new Label { AutoSize = true, MaximumSize = new Size(490, 0) };
        /// <summary>
        /// Path of the profile being edited, or null for a new one. It decides between creating and
        /// replacing on save and survives list refreshes.
        /// </summary>
        private string selected;
        public SheetProfiles(List<TextBox> inputs) {
            fields = inputs;
            AutoSize = true;
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            Controls.Add(new Label { Text = "Мои подключения Google", AutoSize = true, Font = new Font("Segoe UI Semibold", 11) });
            Controls.Add(choices);
            Controls.Add(new Label { Text = "Название подключения", AutoSize = true });
            Controls.Add(title);
            var buttons = new FlowLayoutPanel { AutoSize = true };
            foreach (var action in new[] { "Новое", "Сохранить", "Удалить" }) {
                var button = new Button { Text = action, AutoSize = true };
                buttons.Controls.Add(button);
                // Each button passes its own caption to Change, which dispatches on that text, so
                // the captions and the strings in Change must match.
                button.Click += delegate { Guard(delegate { Change(action); }); };
            }
            Controls.Add(buttons);
            Controls.Add(status);
            // Only user-committed selections load a profile, so setting SelectedItem in
            // RefreshList does not overwrite the text boxes.
            choices.SelectionChangeCommitted += delegate { Guard(LoadSelection); };
            Guard(RefreshList);
        }
        /// <summary>
        /// JSON supplies name, sheet and range. The token is then decrypted from the local key file
        /// with the current user's DPAPI scope. A missing key file gives an empty token rather than
        /// an error.
        /// </summary>
        private static Entry Read(string path) {
            Entry e = new JavaScriptSerializer().Deserialize<Entry>(File.ReadAllText(path));
            // Clears any token found in the JSON so that only the protected key file can supply
            // it.
            e.Token = "";
            if (!File.Exists(Secret(path))) return e;
            byte[] secret = ProtectedData.Unprotect(File.ReadAllBytes(Secret(path)), null, DataProtectionScope.CurrentUser);
            // The decrypted bytes are zeroed once the string is built, even if decoding throws.
            try { e.Token = Encoding.UTF8.GetString(secret); return e; } finally { Array.Clear(secret, 0, secret.Length); }
        }
        /// <summary>
        /// Turns file, access, decryption and JSON parsing failures into a status message. Any
        /// other exception still propagates.
        /// </summary>
        private void Guard(Action action) {
            try { action(); }
            catch (Exception exception) {
                if (!(exception is IOException || exception is UnauthorizedAccessException || exception is CryptographicException || exception is ArgumentException || exception is InvalidOperationException)) throw;
                status.Text = "Не удалось прочитать или сохранить подключение для этого пользователя Windows.";
            }
        }
        /// <summary>
        /// The key file sits in the local folder, named after the profile file, so abc.profile maps
        /// to abc.profile.key. Keys stay on this machine even when profiles are shared.
        /// </summary>
        private static string Secret(string path) { return Path.Combine(Local, Path.GetFileName(path) + ".key"); }
        /// <summary>
        /// Rebuilds the list from *.profile files sorted by path. With GUID file names, this order
        /// is not alphabetical by display name. An exception while reading any profile stops the
        /// loop, and Guard reports it.
        /// </summary>
        private void RefreshList() {
            Directory.CreateDirectory(Folder);
            choices.Items.Clear();
            foreach (string path in Directory.GetFiles(Folder, "*.profile").OrderBy(x => x)) {
                Item item = new Item { Id = path, Name = Read(path).Name };
                choices.Items.Add(item);
                if (path == selected) choices.SelectedItem = item;
            }
        }
        /// <summary>
        /// Copies the chosen profile into the title and the three boxes, including the decrypted
        /// token, and makes it the edit target.
        /// </summary>
        private void LoadSelection() {
            Item item = choices.SelectedItem as Item;
            if (item == null) return;
            Entry entry = Read(item.Id);
            selected = item.Id;
            title.Text = entry.Name;
            fields[0].Text = entry.Sheet;
            fields[1].Text = entry.Range;
            fields[2].Text = entry.Token;
            status.Text = "Выбрано подключение «" + entry.Name + "».";
        }
        private void ClearForm() {
            selected = null;
            choices.SelectedIndex = -1;
            title.Clear();
            foreach (TextBox field in fields) field.Clear();
        }
        /// <summary>
        /// Dispatches on the button caption. Any caption other than the new and delete ones falls
        /// through to save.
        /// </summary>
        private void Change(string action) {
            if (action == "Новое") { ClearForm(); title.Focus(); status.Text = "Введите название, ID таблицы, диапазон и токен, затем нажмите «Сохранить»."; return; }
            if (action == "Удалить") {
                if (selected == null) return;
                if (MessageBox.Show("Удалить выбранное подключение из списка пивоварни?", "Google Таблицы", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                // Removes both the profile and this machine's key file. File.Delete does nothing
                // when a file is already absent.
                File.Delete(selected); File.Delete(Secret(selected)); Activity.Record("Google Таблицы", "Удалено подключение");
                ClearForm(); RefreshList(); status.Text = "Подключение удалено."; return;
            }
            Entry entry = new Entry { Name = title.Text.Trim(), Sheet = fields[0].Text.Trim(), Range = fields[1].Text.Trim(), Token = fields[2].Text.Trim() };
            if (entry.Name.Length == 0 || entry.Sheet.Length == 0 || entry.Range.Length == 0) { status.Text = "Заполните название, ID и диапазон."; return; }
            // Editing with an empty token box keeps the stored token, so a saved profile can be
            // renamed without re-entering it. A new profile has no such fallback.
            if (entry.Token.Length == 0 && selected != null) entry.Token = Read(selected).Token;
            if (entry.Token.Length == 0) { status.Text = "Введите токен для нового подключения."; return; }
            // Names must be unique, ignoring case under the current culture. The profile being
            // edited is excluded, so saving it unchanged passes.
            if (choices.Items.Cast<Item>().Any(i => i.Id != selected && String.Equals(i.Name, entry.Name, StringComparison.CurrentCultureIgnoreCase))) { status.Text = "Это название уже используется."; return; }
            // From here the token exists only as bytes, which the outer finally zeroes.
            byte[] secret = Encoding.UTF8.GetBytes(entry.Token); entry.Token = null;
            // New profiles get a random file name, so a rename only edits the JSON and never moves
            // a file.
            string path = selected ?? Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".profile");
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                Directory.CreateDirectory(Local);
                // Only name, sheet and range are serialized. The token never enters the profile
                // JSON.
                File.WriteAllText(temp, new JavaScriptSerializer().Serialize(new { name = entry.Name, sheet = entry.Sheet, range = entry.Range })); string secretPath = Secret(path); string tempSecret = secretPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // The key is written to a temp file and swapped in before the profile is placed,
                // so if this step throws, a new profile never appears without its key. Replace is
                // used for an existing key and Move for a first one.
                try { File.WriteAllBytes(tempSecret, ProtectedData.Protect(secret, null, DataProtectionScope.CurrentUser)); if (File.Exists(secretPath)) File.Replace(tempSecret, secretPath, null); else File.Move(tempSecret, secretPath); } finally { if (File.Exists(tempSecret)) File.Delete(tempSecret); }
                if (selected == null) File.Move(temp, path); else File.Replace(temp, path, null);
            }
            finally { Array.Clear(secret, 0, secret.Length); if (File.Exists(temp)) File.Delete(temp); }
            // Evaluated before selected is reassigned, so it still tells a new profile from an
            // edited one.
            Activity.Record("Google Таблицы", selected == null ? "Добавлено подключение" : "Изменено подключение");
            selected = path;
            RefreshList();
            status.Text = Activity.Shared() == null ? "Сохранено локально. Для общего списка выберите папку пивоварни в журнале." : "Сохранено в общем списке пивоварни. Токен защищён Windows и хранится локально.";
        }
    }
/// <summary>
/// Event log: each event is written to a local queue first and copied to the shared folder whenever
/// one is available.
/// </summary>
internal static class Activity {
        /// <summary>
        /// One logged action. Time is a UTC round-trip string, so sorting the strings sorts by
        /// time.
        /// </summary>
        public sealed class Event { public string Time { get; set; } public string Section { get; set; } public string Action { get; set; } }
        private static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlmeraBrewery", "Activity");
        /// <summary>
        /// Queued files are copied out but never deleted here, so the queue keeps every event
        /// recorded on this machine.
        /// </summary>
        private static string Queue { get { return Path.Combine(Home, "Events"); } }
        /// <summary>
        /// Finds the shared root. A pointer file written from Show takes priority; otherwise a
        /// fixed folder name is probed under several Yandex Disk folder names in the user profile.
        /// Returns null when nothing exists.
        /// </summary>
        internal static string Shared() {
            string pointer = Path.Combine(Home, "directory.txt");
            string directory;
            // If the pointer file exists but its folder is gone, this returns null without probing
            // the other locations.
            if (File.Exists(pointer)) { directory = File.ReadAllText(pointer); return Directory.Exists(directory) ? directory : null; }
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (var name in new[] { "Yandex.Disk", "YandexDisk", "Яндекс.Диск", @"YandexDisk2026\Yandex.Disk" }) {
                directory = Path.Combine(profile, name, "Ольховская мастерская");
                if (Directory.Exists(directory)) return directory;
            }
            return null;
        }
        /// <summary>
        /// Copies a file only when the destination is absent. It copies to a temp name and then
        /// moves, so readers never see a half-copied event.
        /// </summary>
        private static void CopyAtomic(string file, string dest) {
            if (File.Exists(dest)) return;
            string temp = dest + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // A move that fails because the destination appeared meanwhile counts as success;
            // other failures propagate. The temp copy is removed in every case.
            try { File.Copy(file, temp); try { File.Move(temp, dest); } catch (IOException) { if (!File.Exists(dest)) throw; } } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Pushes every queued event to the shared journal folder. Events already there are
        /// skipped, so repeated calls are harmless.
        /// </summary>
        private static void Sync() {
            string root = Shared();
            if (root == null) return;
            string folder = Path.Combine(root, "Журнал активности");
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Queue, "*.json")) CopyAtomic(file, Path.Combine(folder, Path.GetFileName(file)));
        }
        /// <summary>
        /// Writes one event under a random name through a temp file, so *.json listings never pick
        /// up a partial file, then tries to sync. File and access errors are swallowed so logging
        /// never interrupts the caller.
        /// </summary>
        public static void Record(string section, string action) {
            try {
                Directory.CreateDirectory(Queue);
                Event item = new Event { Time = DateTime.UtcNow.ToString("o"), Section = section, Action = action };
                string path = Path.Combine(Queue, Guid.NewGuid().ToString("N") + ".json");
                string temp = path + ".tmp";
                File.WriteAllText(temp, new JavaScriptSerializer().Serialize(item), new UTF8Encoding(false));
                File.Move(temp, path);
                Sync();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Modal journal window. The read delegate reloads the grid and runs on open, on Refresh
        /// and after a folder is chosen.
        /// </summary>
        public static void Show(Form owner) {
            using (Form form = new Form { Text = "Журнал активности", Size = new Size(850, 520), StartPosition = FormStartPosition.CenterParent })
            using (DataGridView data = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill }) {
                foreach (string name in new[] { "Дата и время", "Раздел", "Действие" }) data.Columns.Add(name, name);
                data.Columns[2].FillWeight = 160;
                FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 82, Padding = new Padding(6), AutoScroll = true };
                Button refresh = new Button { Text = "Обновить", AutoSize = true };
                Button folder = new Button { Text = "Выбрать общую папку пивоварни", AutoSize = true };
                Label status = new Label { AutoSize = true, MaximumSize = new Size(760, 0), Margin = new Padding(6) };
                Action read = delegate {
                    try {
                        // Syncs first so this machine's events are in the shared folder before
                        // listing.
                        Directory.CreateDirectory(Queue); Sync();
                        string root = Shared();
                        IEnumerable<string> files = Directory.GetFiles(Queue, "*.json");
                        // Local files come first, so for an event present in both places the local
                        // copy is the one read.
                        if (root != null) files = files.Concat(Directory.GetFiles(Path.Combine(root, "Журнал активности"), "*.json"));
                        List<Event> events = new List<Event>();
                        int skipped = 0;
                        // Deduplicates by file name, since each event has a unique name and may
                        // exist both locally and in the shared folder.
                        foreach (string path in files.GroupBy(f => Path.GetFileName(f)).Select(g => g.First())) {
                            // Unparseable JSON is counted as skipped instead of aborting the whole
                            // list.
                            try { Event e = new JavaScriptSerializer().Deserialize<Event>(File.ReadAllText(path)); if (e != null) events.Add(e); }
                            catch (ArgumentException) { skipped++; }
                            catch (InvalidOperationException) { skipped++; }
                        }
                        data.Rows.Clear();
                        DateTime time;
                        // Newest first. Events whose time does not parse are dropped without being
                        // counted.
                        foreach (Event item in events.OrderByDescending(x => x.Time))
                            if (DateTime.TryParse(item.Time, out time)) data.Rows.Add(time.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"), item.Section, item.Action);
                        status.Text = (root == null ? "Показаны действия этого ПК. Для общего журнала выберите синхронизируемую папку пивоварни." : "Общий журнал Яндекс Диска. Действия других ПК появляются после синхронизации.") + (skipped == 0 ? "" : " Пропущено записей: " + skipped + ".");
                    }
                    catch (IOException) { status.Text = "Общая папка временно недоступна. Локальные события сохранены."; }
                    catch (UnauthorizedAccessException) { status.Text = "Проверьте доступ к общей папке."; }
                };
                refresh.Click += delegate { read(); };
                folder.Click += delegate {
                    using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Выберите общую папку «Ольховская мастерская» на Яндекс Диске." }) {
                        if (dialog.ShowDialog(form) != DialogResult.OK) return;
                        // Only a folder with the expected fixed name is accepted. Only then is the
                        // pointer file written, which makes Shared use this path from then on.
                        if (!String.Equals(new DirectoryInfo(dialog.SelectedPath).Name, "Ольховская мастерская", StringComparison.OrdinalIgnoreCase)) { status.Text = "Выберите именно папку «Ольховская мастерская»."; return; }
                        Directory.CreateDirectory(Home); File.WriteAllText(Path.Combine(Home, "directory.txt"), dialog.SelectedPath); read();
                    }
                };
                // The flow break puts the status label on its own row under the buttons.
                top.Controls.Add(refresh); top.Controls.Add(folder); top.SetFlowBreak(folder, true); top.Controls.Add(status);
                // The grid is added before the top panel, so docking places the panel first and
                // the grid fills the remaining space.
                form.Controls.Add(data); form.Controls.Add(top); read(); form.ShowDialog(owner);
            }
        }
    }
