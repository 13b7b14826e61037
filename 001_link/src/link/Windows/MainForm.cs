/*
 * Main window of a Windows VPN client that keeps subscriptions and profiles in a persisted state,
 * connects a tunnel to the selected profile, and shows app-update progress. Every view is rebuilt
 * from scratch by Render, which disposes the previous controls but keeps the power button and
 * status labels alive and reattaches them. User actions go through Run, which allows one operation
 * at a time via the busy flag, turns exceptions into messages and re-renders when done. Two timers
 * drive background work: one refreshes due URL subscriptions each minute, the other checks for
 * updates every six hours. Closing first stops the tunnel asynchronously, then closes for real.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Link.Core;

namespace Link.Windows;

sealed class MainForm : Form
{
    /// <summary>
    /// Internal so other windows can share the same palette.
    /// </summary>
    internal static readonly Color Background = Color.FromArgb(11, 16, 25), Card = Color.FromArgb(25, 32, 46), Lime = Color.FromArgb(181, 250, 112), Muted = Color.FromArgb(157, 171, 191);
    readonly AppState state;
    readonly Tunnel tunnel = new();
    readonly UpdateService updates;
    /// <summary>
    /// 21,600,000 ms is six hours between update checks.
    /// </summary>
    readonly System.Windows.Forms.Timer updateTimer = new() { Interval = 21_600_000 };
    /// <summary>
    /// Update state the last render was built for, so a Changed event re-renders only when this
    /// differs.
    /// </summary>
    UpdateState displayedUpdate;
    /// <summary>
    /// Label showing update progress, or null when the current render has none; it is updated in
    /// place between renders.
    /// </summary>
    Label? updateLine;
    readonly FlowLayoutPanel body = new() { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(24) };
    readonly Label status = new() { Text = "Готов к подключению", ForeColor = Color.White, Font = new Font("Segoe UI", 17, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Height = 50 };
    readonly Label selected = new() { ForeColor = Muted, TextAlign = ContentAlignment.MiddleCenter, Height = 36 };
    readonly PowerButton power = new() { Size = new Size(170, 170), AccessibleName = "Подключить или отключить VPN" };
    /// <summary>
    /// Ids of subscriptions whose profile list is folded; held only by this form and not saved.
    /// </summary>
    readonly HashSet<string> collapsed = [];
    /// <summary>
    /// busy marks an operation running inside Run; settings picks which page Render builds; closing
    /// is set once shutdown has finished so the next Close is let through.
    /// </summary>
    bool busy, settings, closing;
    /// <summary>
    /// 60,000 ms, so due subscriptions are checked once a minute.
    /// </summary>
    readonly System.Windows.Forms.Timer refresh = new() { Interval = 60_000 };
    /// <summary>When each subscription was last tried in the background, so one that fails waits its hour like the rest.</summary>
    readonly Dictionary<Subscription, DateTime> refreshTried = new();

    public MainForm()
    {
        state = Vault.Load();
        // The update service starts from the highest build already accepted and saves each newly
        // accepted build straight back into the vault.
        updates = new UpdateService(state.HighestAcceptedUpdateBuild, build => { state.HighestAcceptedUpdateBuild = build; Vault.Save(state); });
        Text = "Link · Windows beta";
        Size = new Size(920, 860);
        MinimumSize = new Size(640, 620);
        BackColor = Background;
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 11);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var nav = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 10, 0, 0), BackColor = Card };
        nav.Controls.Add(Button("Подключение", (_, _) => { settings = false; Render(); }, 190));
        nav.Controls.Add(Button("Настройки", (_, _) => { settings = true; Render(); }, 160));
        root.Controls.Add(nav, 0, 0);
        root.Controls.Add(body, 0, 1);
        Controls.Add(root);
        power.Click += async (_, _) => await Power();
        // BeginInvoke moves the UI update onto the form's thread whichever thread raises the
        // event; it needs a live window handle, hence the guard.
        tunnel.Changed += message => { if (!IsDisposed && IsHandleCreated) BeginInvoke(() => { status.Text = message; power.Connected = tunnel.ActiveId != null; power.Invalidate(); }); };
        FormClosing += async (_, e) =>
        {
            if (closing) return;
            // The first close is cancelled so the tunnel can be stopped asynchronously; the form
            // is disabled meanwhile so no new action can start.
            e.Cancel = true; refresh.Stop(); updateTimer.Stop(); Enabled = false; tunnel.Cancel();
            try { await tunnel.Stop(); tunnel.Dispose(); }
            catch (IOException error) { MessageBox.Show(this, error.Message, "Остановка VPN", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            // Reached whether or not stopping the tunnel failed, so the window still closes after
            // a warning.
            updates.Dispose();
            closing = true;
            // Re-enabled first: Mono ignores Close() on a disabled form.
            Enabled = true; Close();
        };
        body.SizeChanged += (_, _) => ResizeCards();
        refresh.Tick += async (_, _) =>
        {
            if (busy) return;
            // Only subscriptions with a URL, more than an hour since their last update and no
            // background try within the hour qualify, so a failing one doesn't hold up the rest.
            // The tick is skipped while another operation runs. The refresh is silent, so
            // background failures show no dialog.
            var due = state.Subscriptions.FirstOrDefault(s => s.Url != null && DateTime.Now - s.Updated > TimeSpan.FromHours(1) && !(refreshTried.TryGetValue(s, out var tried) && DateTime.Now - tried < TimeSpan.FromHours(1)));
            // The try time is recorded before running, so a refresh that throws still counts as
            // tried and waits an hour.
            if (due != null) { refreshTried[due] = DateTime.Now; await Run(async () => await Refresh(due), silent: true, importing: true); }
        };
        updates.Changed += () =>
        {
            if (closing || IsDisposed) return;
            // Only a state change rebuilds the page; progress ticks just rewrite the update line's
            // text, avoiding a full rebuild per percent.
            if (updates.State != displayedUpdate) { displayedUpdate = updates.State; Render(); }
            if (updateLine != null && !updateLine.IsDisposed) updateLine.Text = updates.Message + (updates.State == UpdateState.Downloading ? $" {updates.Progress}%" : "");
        };
        updateTimer.Tick += async (_, _) => await updates.Check();
        Shown += async (_, _) => { updateTimer.Start(); await updates.Check(); };
        refresh.Start();
        Render();
    }

    /// <summary>
    /// Factory for the flat dark-themed buttons used everywhere; the handler is attached to Click.
    /// </summary>
    static Button Button(string title, EventHandler handler, int width = 130)
    {
        Button button = new() { Text = title, AutoEllipsis = true, Width = width, Height = 40, FlatStyle = FlatStyle.Flat, BackColor = Card, ForeColor = Lime, Cursor = Cursors.Hand, Margin = new Padding(4), UseVisualStyleBackColor = false, FlatAppearance = { BorderColor = Color.FromArgb(47, 59, 76) } };
        button.Click += handler;
        return button;
    }
    // Shared by every label a render makes, so re-renders create no fonts.
    static readonly Font LabelFont = new("Segoe UI", 11), BigLabelFont = new("Segoe UI", 19, FontStyle.Bold);
    Label Label(string text, int height = 48, bool big = false) => new() { Text = text, Height = height, ForeColor = big ? Color.White : Muted, Font = big ? BigLabelFont : LabelFont, Margin = new Padding(0, 12, 0, 8), AutoEllipsis = true };

    void ResizeCards()
    {
        // Cards fill the body less a 68-pixel margin, never narrower than 480: a 900-pixel client
        // gives 832, a 500-pixel one gives 480.
        var width = Math.Max(480, body.ClientSize.Width - 68);
        foreach (Control item in body.Controls) item.Width = width;
        status.Width = selected.Width = width;
        // Centres the 170-pixel power button in its panel: an 832-wide panel gives Left = 331.
        if (power.Parent != null) power.Left = (power.Parent.ClientSize.Width - power.Width) / 2;
    }

    void Render()
    {
        // The power button and both status labels are reused across renders; detaching them first
        // keeps them from being disposed with the old panel.
        body.SuspendLayout(); power.Parent = null; status.Parent = null; selected.Parent = null;
        foreach (var child in body.Controls.Cast<Control>().ToArray()) child.Dispose();
        body.Controls.Clear();
        updateLine = null;
        // The update line appears on both pages, above everything else, only while downloading or
        // ready to install.
        if (updates.State is UpdateState.Downloading or UpdateState.Ready)
        {
            updateLine = Label(updates.Message + (updates.State == UpdateState.Downloading ? $" {updates.Progress}%" : ""), 40);
            updateLine.ForeColor = Lime;
            body.Controls.Add(updateLine);
            if (updates.State == UpdateState.Ready) body.Controls.Add(Button("Установить и перезапустить", async (_, _) => await InstallUpdate(), 480));
        }
        // The settings page skips the connection panel and subscription list entirely.
        if (settings) { RenderSettings(); ResizeCards(); body.ResumeLayout(); return; }
        var panel = new Panel { Height = 265, BackColor = Card, Margin = new Padding(0, 6, 0, 16) };
        power.Top = 8; status.Top = 180; selected.Top = 228;
        // With no matching selected profile, the label asks the user to add a subscription or
        // configuration.
        selected.Text = Current()?.Name ?? "Добавьте подписку или конфигурацию";
        power.Connected = tunnel.ActiveId != null;
        panel.Controls.AddRange([power, status, selected]);
        body.Controls.Add(panel);
        body.Controls.Add(Label("Подписки и подключения", 40, true));
        if (state.Subscriptions.Count == 0) body.Controls.Add(Button("Добавить подключение", async (_, _) => await Import(), 480));
        foreach (var sub in state.Subscriptions)
        {
            // Header takes 98 pixels and each expanded profile row 79 (78 height plus 1 top
            // margin): three profiles give 335, a collapsed group 98.
            var group = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = false, Height = 98 + (collapsed.Contains(sub.Id) ? 0 : sub.Profiles.Count * 79), BackColor = Card, Margin = new Padding(0, 0, 0, 14) };
            var header = new Panel { Height = 92, Width = 780 };
            // HashSet.Add returns false when the id is already there, so a click toggles between
            // collapsed and expanded.
            var title = Button((collapsed.Contains(sub.Id) ? "▸ " : "▾ ") + sub.Name, (_, _) => { if (!collapsed.Add(sub.Id)) collapsed.Remove(sub.Id); Render(); }, 450);
            title.TextAlign = ContentAlignment.MiddleLeft; title.Location = new Point(12, 6); title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // The hourly-update note is shown only for subscriptions that have a URL.
            var subtitle = Label($"{sub.Updated:dd.MM.yyyy HH:mm} · {sub.Profiles.Count} подключений{(sub.Url == null ? "" : " · обновление 1 ч")}", 28);
            subtitle.Location = new Point(18, 51); subtitle.Width = 490;
            var refreshButton = Button("↻", async (_, _) => await Run(async () => await Refresh(sub), importing: true), 48);
            // Subscriptions pasted as plain text have no URL and cannot be refreshed, so the
            // button is disabled.
            refreshButton.Enabled = sub.Url != null; refreshButton.AccessibleName = "Обновить подписку"; refreshButton.Location = new Point(610, 10); refreshButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            var menuButton = Button("•••", (_, _) => GroupMenu(sub), 48);
            menuButton.AccessibleName = "Действия с подпиской " + sub.Name;
            menuButton.Location = new Point(668, 10); menuButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            header.Controls.AddRange([title, subtitle, refreshButton, menuButton]);
            group.Controls.Add(header);
            if (!collapsed.Contains(sub.Id))
                foreach (var profile in sub.Profiles)
                {
                    // The filled dot and the lime colour below both mark the profile whose id
                    // equals the saved selection.
                    var item = Button((state.Selected == profile.Id ? "●  " : "○  ") + profile.Name + "\n    " + profile.Protocol.ToUpperInvariant() + " · " + profile.Transport, async (_, _) => await Select(profile), 780);
                    item.Height = 78; item.TextAlign = ContentAlignment.MiddleLeft; item.Padding = new Padding(12, 0, 10, 0);
                    item.ForeColor = state.Selected == profile.Id ? Lime : Color.White; item.BackColor = state.Selected == profile.Id ? Color.FromArgb(34, 51, 47) : Card; item.Margin = new Padding(0, 1, 0, 0);
                    group.Controls.Add(item);
                }
            // ResizeCards sets only the group's width, so this stretches the header and rows to
            // match.
            group.SizeChanged += (_, _) => { foreach (Control child in group.Controls) child.Width = group.Width; };
            body.Controls.Add(group);
        }
        ResizeCards();
        body.ResumeLayout();
    }

    void RenderSettings()
    {
        body.Controls.Add(Label("Настройки", 52, true));
        body.Controls.Add(Button("Добавить подключение", async (_, _) => await Import(), 480));
        body.Controls.Add(Button("Импортировать файл", async (_, _) => await ImportFile(), 480));
        // Refreshes URL subscriptions one by one over a snapshot; the first failure ends the loop
        // and is reported through the import error texts.
        body.Controls.Add(Button("Обновить все подписки", async (_, _) => await Run(async () => { foreach (var sub in state.Subscriptions.Where(s => s.Url != null).ToArray()) await Refresh(sub); }, importing: true), 480));
        body.Controls.Add(Button("Проверить TCP выбранного сервера", async (_, _) => await Run(Probe), 480));
        body.Controls.Add(Button(updates.State == UpdateState.Checking ? "Проверяем обновления…" : "Проверить обновления", async (_, _) =>
        {
            await updates.Check();
            // Only a finished check that found nothing or failed gets a dialog; download and ready
            // states show in the update line instead.
            if (updates.State is UpdateState.Current or UpdateState.Error) MessageBox.Show(this, updates.Message, "Обновления Link", MessageBoxButtons.OK, updates.State == UpdateState.Current ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }, 480));
        body.Controls.Add(Button("Подробнее о подключении", (_, _) => ShowHelp(), 480));
        body.Controls.Add(Label("Link 0.2.0 beta · admin@zalrevio.ru", 42));
    }

    void ShowHelp()
    {
        // Disposed when the method returns, after the modal dialog closes.
        using var dialog = new Form { Text = "О подключении", Size = new Size(650, 580), MinimumSize = new Size(480, 400), StartPosition = FormStartPosition.CenterParent, BackColor = Background, ForeColor = Color.White, Padding = new Padding(20), MinimizeBox = false, MaximizeBox = false };
        var text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Background, ForeColor = Muted, Font = Font, BorderStyle = BorderStyle.None, AccessibleName = "Поддержка и безопасность подключения", Text =
            "Подключение\r\n" +
            "Перед запуском отключите другие VPN. Выбор другого профиля переподключает активный туннель. При закрытии Link туннель отключается. Постоянного kill switch нет: после отключения сеть работает напрямую.\r\n\r\n" +
            "Маршруты и DNS\r\n" +
            "В Xray-профилях трафик и DNS идут через VPN. В AmneziaWG маршруты и DNS берутся из .conf: профиль может направлять через VPN только часть сети. В каскаде выход выбирает сервер.\r\n\r\n" +
            "Совместимость\r\n" +
            "VLESS, VMess, Trojan, Shadowsocks без plugins, WireGuard, AmneziaWG 1/2. Импорт Amnezia: клиентский .conf или vpn:// с готовым профилем AmneziaWG/WireGuard. Ключи управления сервером и Premium не поддерживаются. Link Lab v2/v3, Hysteria2 и TUIC пока отсутствуют в Windows.\r\n\r\n" +
            "Сеть и данные\r\n" +
            "Проверка полного туннеля обращается к cp.cloudflare.com. Xray использует DNS Cloudflare через VPN; AmneziaWG — DNS из конфигурации. Нет аналитики, рекламы и автоматической отправки журналов. Подписки обновляются раз в час при открытом Link. Ключи сохраняются на устройстве в защищённом хранилище Windows.\r\n\r\n" +
            "Обновления\r\n" +
            "При запуске и раз в 6 часов Link проверяет link.zalrevio.ru. Сайт видит IP запроса; идентификаторы устройства и профили не отправляются. Новая версия загружается в фоне, подпись и SHA-256 проверяются до установки. Установка — только по вашей кнопке; VPN отключится, Link перезапустится, профили сохранятся. Windows может запросить подтверждение администратора.\r\n\r\n" +
            "Компоненты\r\nXray 26.7.28 · sing-box 1.14.2 · Wintun 0.14.1 · AmneziaWG. Лицензии и исходники компонентов находятся рядом с приложением." };
        var close = Button("Закрыть", (_, _) => dialog.Close(), 130);
        close.Dock = DockStyle.Bottom;
        dialog.Controls.Add(text); dialog.Controls.Add(close); dialog.CancelButton = close;
        dialog.ShowDialog(this);
    }

    async Task InstallUpdate()
    {
        if (busy || MessageBox.Show(this, "Установить обновление? VPN отключится, Link перезапустится. Подписки и настройки сохранятся. Windows может запросить права администратора.", "Обновление Link", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Stops the tunnel and saves state before installing; Close then goes through the
        // FormClosing shutdown path.
        await Run(async () => { tunnel.Cancel(); await tunnel.Stop(); Vault.Save(state); await updates.Install(); Close(); });
    }

    /// <summary>
    /// Searches every subscription for the saved selection id; null when nothing is selected or
    /// that id is gone.
    /// </summary>
    Profile? Current() => state.Subscriptions.SelectMany(s => s.Profiles).FirstOrDefault(p => p.Id == state.Selected);

    /// <summary>
    /// Runs one operation at a time: a call while busy is dropped. Errors become a warning dialog
    /// unless silent, and the page is re-rendered afterwards either way.
    /// </summary>
    async Task Run(Func<Task> work, bool silent = false, bool importing = false)
    {
        if (busy) return;
        busy = true;
        try { await work(); }
        catch (Exception error)
        {
            // Import work has its own error wording; otherwise the exception type picks the text,
            // and FormatException or IOException show their own message.
            var text = importing ? ImportText.ErrorMessage(error) : error switch
            {
                OperationCanceledException => "Операция отменена или превышено время ожидания.",
                SocketException => "Сервер недоступен. Проверьте интернет, адрес сервера и другие VPN.",
                UriFormatException => "Не удалось прочитать адрес сервера. Повторно импортируйте полный профиль.",
                FormatException or IOException => error.Message,
                _ => "Операция не завершена. Проверьте сеть и корректность профиля."
            };
            if (!silent)
                MessageBox.Show(this, text, "Link", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            busy = false; if (!closing && !IsDisposed) Render();
        }
    }

    async Task Power()
    {
        // While another operation runs, the power button acts as cancel: it aborts and stops the
        // tunnel instead of queuing.
        if (busy) { tunnel.Cancel(); await tunnel.Stop(); return; }
        await Run(async () =>
        {
            if (tunnel.ActiveId != null) await tunnel.Stop();
            else if (Current() is { } profile)
            {
                // The notice is shown until accepted once; the acceptance is saved so later
                // connects skip it, and cancelling leaves the tunnel down.
                if (!state.ConnectionNoticeAccepted)
                {
                    if (MessageBox.Show(this, "Отключите другие VPN перед подключением. При закрытии Link VPN отключается; постоянного kill switch нет, после отключения трафик идёт напрямую. В AmneziaWG маршруты и DNS задаёт импортированный профиль.", "Перед первым подключением", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
                    state.ConnectionNoticeAccepted = true;
                    Vault.Save(state);
                }
                await tunnel.Connect(profile);
            }
            else { settings = true; Render(); }
        });
    }

    async Task Select(Profile profile)
    {
        if (busy) return;
        // Read before the selection changes, so only an already active tunnel is reconnected to
        // the new profile.
        var reconnect = tunnel.ActiveId != null;
        state.Selected = profile.Id; Vault.Save(state); Render();
        if (reconnect) await Run(() => tunnel.Connect(profile));
    }

    async Task Refresh(Subscription sub)
    {
        // Subscriptions without a URL have nothing to fetch and are left unchanged.
        if (sub.Url == null) return;
        var text = await SubscriptionClient.Fetch(sub.Url);
        var profiles = Profiles.Parse(text);
        // Found before the profile list is replaced, so the selection can be carried over if it
        // lived in this subscription.
        var oldSelected = sub.Profiles.FirstOrDefault(p => p.Id == state.Selected);
        sub.Profiles = profiles;
        sub.Updated = DateTime.Now;
        // If the selected id vanished, a profile with the same name takes over, else the first: a
        // selected "Berlin" with a new id stays selected as the new "Berlin".
        if (oldSelected != null && profiles.All(p => p.Id != oldSelected.Id)) state.Selected = profiles.FirstOrDefault(p => p.Name == oldSelected.Name)?.Id ?? profiles[0].Id;
        Vault.Save(state);
    }

    void GroupMenu(Subscription sub)
    {
        if (busy) return;
        var menu = new ContextMenuStrip();
        // A blank or cancelled name leaves the subscription untouched; otherwise it is trimmed and
        // saved.
        menu.Items.Add("Переименовать", null, (_, _) => { var name = Input("Название", sub.Name, false); if (!string.IsNullOrWhiteSpace(name)) { sub.Name = name.Trim(); Vault.Save(state); Render(); } });
        menu.Items.Add("Удалить подписку", null, async (_, _) =>
        {
            if (MessageBox.Show(this, $"Удалить «{sub.Name}» и её профили?", "Link", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            await Run(async () =>
            {
                // The tunnel is stopped only when its active profile belongs to the subscription
                // being removed.
                if (sub.Profiles.Any(p => p.Id == tunnel.ActiveId)) await tunnel.Stop();
                state.Subscriptions.Remove(sub);
                // If the selection went with it, the first profile of the first remaining
                // subscription is chosen, or none when nothing remains.
                if (Current() == null) state.Selected = state.Subscriptions.FirstOrDefault()?.Profiles.FirstOrDefault()?.Id;
                Vault.Save(state);
            });
        });
        // The menu is disposed when it closes, since nothing else holds it.
        menu.Closed += (_, _) => menu.Dispose();
        menu.Show(Cursor.Position);
    }

    async Task Import()
    {
        if (busy) return;
        var input = Input("Подписка, vpn://, JSON или .conf", "", true);
        if (string.IsNullOrWhiteSpace(input)) return;
        var name = Input("Название подписки", "Мои подключения", false);
        // Only cancel returns null here; an empty name goes on and becomes a default in Add.
        if (name == null) return;
        await Run(async () => await Add(input, name), importing: true);
    }

    async Task ImportFile()
    {
        if (busy) return;
        using var dialog = new OpenFileDialog { Filter = "Конфигурация|*.json;*.conf;*.txt|Все файлы|*.*", CheckFileExists = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        await Run(async () =>
        {
            // 4 × 1024 × 1024 = 4,194,304 bytes, the same cap the input box applies to pasted
            // text.
            if (new FileInfo(dialog.FileName).Length > 4 * 1024 * 1024) throw new ProfileImportException("Файл больше 4 МБ.");
            // The read runs on a worker thread so the window stays responsive.
            var text = await Task.Run(() => File.ReadAllText(dialog.FileName, System.Text.Encoding.UTF8));
            await Add(text, Path.GetFileNameWithoutExtension(dialog.FileName));
        }, importing: true);
    }

    async Task Add(string input, string name)
    {
        input = Profiles.Unwrap(input);
        var url = input.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? input : null;
        var text = url == null ? input : await SubscriptionClient.Fetch(url);
        var profiles = Profiles.Parse(text);
        state.Subscriptions.Add(new() { Name = name.Trim().Length == 0 ? "Подключения" : name.Trim(), Url = url, Profiles = profiles });
        // An existing selection is kept; only when nothing is selected does the first new profile
        // become current.
        state.Selected ??= profiles[0].Id;
        Vault.Save(state);
        // Switches back to the connection page, which Run's final render then shows.
        settings = false;
    }

    async Task Probe()
    {
        var profile = Current() ?? throw new IOException("Сначала выберите подключение.");
        // Thrown as IOException so Run shows this text verbatim.
        if (profile.Protocol is "wireguard" or "amneziawg") throw new IOException("WireGuard и AmneziaWG используют UDP: TCP-проверка к ним неприменима.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        using var socket = new TcpClient();
        var watch = Stopwatch.StartNew();
        // Whichever finishes first wins; after five seconds the delay is cancelled and the outer
        // await throws OperationCanceledException, which Run reports as a timeout.
        await await Task.WhenAny(socket.ConnectAsync(profile.Host, profile.Port), Task.Delay(Timeout.Infinite, timeout.Token));
        // The elapsed time is measured only once the connect succeeded.
        MessageBox.Show(this, $"TCP: {watch.ElapsedMilliseconds} мс\nЭто проверка доступности порта, не скорости VPN. При активном VPN запрос идёт через него.", "Link");
    }

    string? Input(string title, string initial, bool multiline)
    {
        using var dialog = new Form { Text = title, Size = new Size(630, multiline ? 430 : 185), StartPosition = FormStartPosition.CenterParent, BackColor = Background, ForeColor = Color.White, MinimizeBox = false, MaximizeBox = false, Padding = new Padding(12) };
        var box = new TextBox { Text = initial, Multiline = multiline, Dock = DockStyle.Fill, BackColor = Card, ForeColor = Color.White, Font = Font, ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None, MaxLength = 4 * 1024 * 1024, AccessibleName = title, AcceptsReturn = multiline, TabIndex = 0 };
        var label = new Label { Text = multiline ? "Вставьте полную ссылку из бота или содержимое конфигурации. Пробелы и невидимые символы по краям удаляются автоматически." : title, Dock = DockStyle.Top, Height = multiline ? 68 : 28, ForeColor = Muted, Font = Font };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 55, FlowDirection = FlowDirection.RightToLeft };
        var accept = Button("Добавить", (_, _) => dialog.DialogResult = DialogResult.OK, 130);
        var cancel = Button("Отмена", (_, _) => dialog.DialogResult = DialogResult.Cancel, 130);
        buttons.Controls.AddRange([accept, cancel]);
        dialog.Controls.Add(box); dialog.Controls.Add(label); dialog.Controls.Add(buttons);
        dialog.AcceptButton = accept; dialog.CancelButton = cancel;
        dialog.Shown += (_, _) => box.Focus();
        // Returns the text on accept and null on cancel or closing the dialog.
        return dialog.ShowDialog(this) == DialogResult.OK ? box.Text : null;
    }
}
