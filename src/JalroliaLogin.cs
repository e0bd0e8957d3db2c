/*
 * A WinForms dialog that signs a user into a JALROLIA account in one of two ways. The first is
 * email and password followed by a six-digit code; the second is Google sign-in finished in the
 * system browser. The `challenge` field picks the mode: null shows the credential fields and the
 * Google button, and non-null shows the code field with resend and back. Every network action goes
 * through `Run`, which sets `busy`, disables the controls and turns failures into a status line.
 * Success closes the form with `DialogResult.OK`. `ApplyLanguage` rebuilds all visible text from
 * the current mode, the restoring flag and the stored status key, so switching language relabels
 * everything in place.
 */
namespace SelteVik;

using System.ComponentModel;

internal sealed class JalroliaLogin : Form
{
    private readonly TextBox email = new() { MaxLength = 254 };
    private readonly TextBox password = new() { UseSystemPasswordChar = true, MaxLength = 72 };
    /// <summary>
    /// Limited to six characters to match the six-ASCII-digit check in the submit handler.
    /// </summary>
    private readonly TextBox code = new() { MaxLength = 6 };
    private readonly Label title = UI.Label("", 27, Theme.Ink, bold: true, disableMnemonic: true);
    private readonly Label instructions = UI.Label("", 11, Theme.Muted, disableMnemonic: true);
    private readonly Label status = UI.Label("", 10, Theme.Danger, disableMnemonic: true);
    private readonly Button submit = UI.Button("", true);
    private readonly Button resend = UI.Button("");
    private readonly Button back = UI.Button("");
    private readonly Button google = new FancyButton("", ButtonKind.Google);
    private readonly Button cancelGoogle = UI.Button("");
    private readonly LinkLabel web = TextLink();
    private readonly LinkLabel uninstall = TextLink();
    private readonly Label emailLabel = UI.Label("", 10, Theme.Ink, bold: true, disableMnemonic: true);
    private readonly Label passwordLabel = UI.Label("", 10, Theme.Ink, bold: true, disableMnemonic: true);
    private readonly Label codeLabel = UI.Label("", 10, Theme.Ink, bold: true, disableMnemonic: true);
    private readonly FlatComboBox language = new()
    {
        Width = 166,
        Anchor = AnchorStyles.Right,
        Margin = Padding.Empty
    };
    private readonly TableLayoutPanel emailFields = UI.Stack(0);
    private readonly TableLayoutPanel otpFields = UI.Stack(0);
    /// <summary>
    /// Null during the email step; during the code step it holds the value returned by `BeginAsync`
    /// or `ResendAsync`, which `SignInAsync` and `ResendAsync` consume.
    /// </summary>
    private string? challenge;
    /// <summary>
    /// Untranslated status message, kept so `ApplyLanguage` can translate it again after a language
    /// switch; an empty key hides the status label.
    /// </summary>
    private string statusKey = "";
    /// <summary>
    /// Points at the Google flow's timeout source only while that flow runs, so the cancel button
    /// can cancel it; null at all other times.
    /// </summary>
    private CancellationTokenSource? googleRequest;
    /// <summary>
    /// True while `Run` is awaiting an action; it blocks a second action from starting and stops
    /// the form from closing.
    /// </summary>
    private bool busy;
    private bool restoringSession;
    /// <summary>
    /// Set only after the user confirms uninstall through the footer link; the form then closes
    /// with Cancel, so a caller must read this flag to tell uninstall apart from a plain cancel.
    /// </summary>
    public bool UninstallRequested { get; private set; }

    public JalroliaLogin(JalroliaAccount account)
    {
        ClientSize = new(560, 610);
        MinimumSize = new(470, 390);
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = MaximizeBox = false;
        BackColor = Theme.Background;
        ForeColor = Theme.Ink;
        Font = Theme.Text(10);
        Icon = Logo.CreateIcon();
        Panel page = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Background };
        Theme.DarkControl(page);
        TableLayoutPanel root = UI.Stack(28);
        TableLayoutPanel header = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            BackColor = Theme.Background,
            Margin = new(0, 0, 0, 22)
        };
        header.ColumnStyles.Add(new(SizeType.Percent, 100));
        header.ColumnStyles.Add(new(SizeType.AutoSize));
        PictureBox brand = new()
        {
            Image = BrandLogo.Value,
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new(29, 29),
            Margin = new(0, 0, 8, 0),
            TabStop = false
        };
        Label appName = UI.Label("JALROLIA", 14, Theme.Ink, bold: true);
        appName.Anchor = AnchorStyles.Left;
        appName.Margin = Padding.Empty;
        FlowLayoutPanel identity = UI.Row(brand, appName);
        identity.Margin = Padding.Empty;
        header.Controls.Add(identity, 0, 0);
        header.Controls.Add(language, 1, 0);
        root.Controls.Add(header);
        CardPanel card = new()
        {
            Dock = DockStyle.Top,
            Radius = 27,
            Padding = new(28, 27, 28, 24),
            Margin = Padding.Empty
        };
        instructions.Margin = new(0, 4, 0, 15);
        card.Controls.Add(title);
        card.Controls.Add(instructions);
        AddField(emailFields, emailLabel, email);
        AddField(emailFields, passwordLabel, password);
        AddField(otpFields, codeLabel, code);
        card.Controls.Add(emailFields);
        card.Controls.Add(otpFields);
        foreach (Button button in new[] { submit, google })
        {
            button.Dock = DockStyle.Top;
            button.MinimumSize = new(0, 46);
            button.Margin = new(0, 4, 0, 4);
            card.Controls.Add(button);
        }
        FlowLayoutPanel otpActions = UI.Row(resend, back);
        card.Controls.Add(otpActions);
        card.Controls.Add(cancelGoogle);
        cancelGoogle.Visible = false;
        status.Visible = false;
        status.Margin = new(0, 10, 0, 0);
        card.Controls.Add(status);
        root.Controls.Add(card);
        card.SizeChanged += (_, _) => UI.Wrap(card);
        FlowLayoutPanel footer = UI.Row(web, uninstall);
        footer.Margin = new(0, 12, 0, 0);
        root.Controls.Add(footer);
        page.Controls.Add(root);
        Controls.Add(page);
        // Enter triggers submit in both steps, so it either starts sign-in or verifies the code
        // depending on `challenge`.
        AcceptButton = submit;
        language.Items.AddRange(L.Languages.Select(item => item.Name).ToArray());
        // If the current language code is not in the list, FindIndex returns -1 and no item is
        // selected.
        language.SelectedIndex = Array.FindIndex(L.Languages, item => item.Code == L.Code);
        language.SelectionChangeCommitted += (_, _) =>
        {
            string code = L.Languages[language.SelectedIndex].Code;
            // Committing the language already in effect does nothing, so the change is not saved
            // again.
            if (code == L.Code)
                return;
            try
            {
                L.Change(code);
                ApplyLanguage();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // When saving the choice fails, the combo is reset to the language still in
                // effect, so the list and the labels agree.
                this.language.SelectedIndex = Array.FindIndex(L.Languages, item => item.Code == L.Code);
                SetStatus("Bahasa tidak dapat disimpan. Cuba lagi.");
            }
        };
        submit.Click += async (_, _) => await Run(async () =>
        {
            if (challenge is null)
            {
                if (email.Text.Trim().Length == 0 || password.Text.Length == 0)
                    throw new AccountError("Masukkan e-mel dan kata laluan.", false);
                // The password is cleared only after `BeginAsync` succeeds; on failure it stays so
                // the user can retry without typing it again.
                ShowOtp(await account.BeginAsync(email.Text, password.Text));
                password.Clear();
            }
            else
            {
                // Checked before any network call: "12345" fails on length and "12a456" fails on
                // the digit test.
                if (code.Text.Length != 6 || !code.Text.All(char.IsAsciiDigit))
                    throw new AccountError("Masukkan kod pengesahan 6 digit.", false);
                await account.SignInAsync(challenge!, code.Text);
                CompleteSignIn(account);
            }
        });
        // Resending replaces the challenge with the new value and clears any code already typed.
        resend.Click += async (_, _) => await Run(async () => ShowOtp(await account.ResendAsync(challenge!)));
        google.Click += async (_, _) => await Run(async () =>
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromMinutes(5));
            googleRequest = timeout;
            cancelGoogle.Visible = true;
            try
            {
                using GoogleBrowserLogin browser = new();
                Uri uri = await account.PrepareGoogleAsync(browser.ReturnUri, browser.Challenge, browser.State, timeout.Token);
                using System.Diagnostics.Process process = System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })!;
                SetStatus("Selesaikan log masuk Google dalam pelayar.", false);
                string externalCode = await browser.WaitForCodeAsync(timeout.Token);
                // The cancel button is hidden once a code arrives, because the token exchange
                // below is not given the token and cannot be cancelled.
                cancelGoogle.Visible = false;
                await account.SignInWithGoogleAsync(externalCode, browser.Verifier);
                CompleteSignIn(account);
            }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested)
            {
                throw new AccountError("Log masuk Google dibatalkan atau tamat masa.", false);
            }
            catch (Exception exception) when (exception is Win32Exception or IOException)
            {
                throw new AccountError("Pelayar tidak dapat menyelesaikan log masuk Google. Cuba lagi.", false);
            }
            finally
            {
                // Runs before the `using` disposes the source, so a later cancel click finds null
                // instead of calling Cancel on a disposed source.
                googleRequest = null;
                cancelGoogle.Visible = false;
            }
        });
        cancelGoogle.Click += (_, _) => googleRequest?.Cancel();
        back.Click += (_, _) =>
        {
            // Returning to the email step drops the challenge, clears the code and hides the
            // status.
            SetStatus("");
            ShowOtp(null);
        };
        web.LinkClicked += (_, _) => OpenPortal(JalroliaAccount.Portal);
        uninstall.LinkClicked += (_, _) =>
        {
            if (!UninstallApp.Request(this))
                return;
            UninstallRequested = true;
            DialogResult = DialogResult.Cancel;
            Close();
        };
        FormClosing += (_, args) =>
        {
            // Closing is refused while an action is pending. The exceptions are `CompleteSignIn`,
            // which sets OK before closing from inside `Run`, and a Windows shutdown.
            if (busy && DialogResult != DialogResult.OK && args.CloseReason != CloseReason.WindowsShutDown)
                args.Cancel = true;
        };
        // The form always opens on the email step.
        ShowOtp(null);

        // Switches mode by setting `challenge`, toggles the two field groups and the buttons that
        // belong to each, clears the code, relabels the form and moves focus to the first input of
        // the shown step.
        void ShowOtp(string? value)
        {
            challenge = value;
            bool verification = value is not null;
            emailFields.Visible = google.Visible = !verification;
            otpFields.Visible = otpActions.Visible = verification;
            code.Clear();
            ApplyLanguage();
            if (verification)
                code.Focus();
            else
                email.Focus();
        }
    }

    /// <summary>
    /// While a saved session is being reconnected, the credential fields, submit and Google are
    /// hidden and the title and instructions change. Repeating the current value does nothing, and
    /// clearing it gives focus back to the email box.
    /// </summary>
    internal void SetRestoringSession(bool value)
    {
        if (restoringSession == value)
            return;
        restoringSession = value;
        emailFields.Visible = submit.Visible = google.Visible = !value;
        ApplyLanguage();
        if (!value)
            email.Focus();
    }

    private void CompleteSignIn(JalroliaAccount account)
    {
        // If the account reports it is not signed in, the error is raised through `Run` as a
        // status message and the form stays open.
        if (!account.SignedIn)
            throw new AccountError("Sesi tidak tersedia. Cuba sekali lagi.", false);
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The dark title bar needs the native window handle, so it is applied once that handle
        // exists.
        Theme.DarkTitleBar(Handle);
    }

    private static void AddField(TableLayoutPanel group, Label label, TextBox input)
    {
        group.Controls.Add(label);
        // Each input is wrapped in a `Field` and stacked under its label in the given group, so
        // showing or hiding the group covers both the label and the input.
        group.Controls.Add(new Field(input, 300)
        {
            Dock = DockStyle.Top,
            Height = 43,
            Margin = new(0, 0, 0, 13)
        });
    }

    private static LinkLabel TextLink() => new()
    {
        AutoSize = true,
        LinkColor = Theme.Accent,
        ActiveLinkColor = Theme.Accent2,
        VisitedLinkColor = Theme.Accent,
        Font = Theme.Text(10),
        Margin = new(0, 4, 18, 4),
        LinkBehavior = LinkBehavior.HoverUnderline
    };

    private void ApplyLanguage()
    {
        bool verification = challenge is not null;
        Text = L.T("SelteVik · Akaun JALROLIA");
        // The restoring state takes priority over the verification step when choosing the title
        // and instructions.
        title.Text = L.T(restoringSession ? "Menyambung ke JALROLIA…" : verification ? "Sahkan e-mel anda" : "Akaun JALROLIA");
        instructions.Text = restoringSession
            ? L.T("Sesi akaun anda disimpan. SelteVik akan cuba menyambung semula secara automatik.")
            : verification
            ? L.F("Masukkan kod pengesahan yang dihantar ke {0}.", email.Text.Trim())
            : L.T("Gunakan akaun jalrolia.com anda untuk log masuk ke SelteVik.");
        email.AccessibleName = emailLabel.Text = L.T("E-mel");
        password.AccessibleName = passwordLabel.Text = L.T("Kata laluan");
        code.AccessibleName = codeLabel.Text = L.T("Kod 6 digit");
        language.AccessibleName = L.T("Bahasa");
        submit.Text = L.T(verification ? "Sahkan kod" : "Log masuk");
        resend.Text = L.T("Hantar semula");
        back.Text = L.T("Kembali");
        google.Text = L.T("Teruskan dengan Google");
        cancelGoogle.Text = L.T("Batal log masuk Google");
        web.Text = L.T("Urus atau daftar akaun");
        uninstall.Text = L.T("Nyahpasang SelteVik");
        status.Text = L.T(statusKey);
    }

    /// <summary>
    /// Loaded once on first use and shared. The bitmap is copied so the copy no longer depends on
    /// the resource stream, which is disposed right after.
    /// </summary>
    private static readonly Lazy<Bitmap> BrandLogo = new(() =>
    {
        using Stream resource = typeof(JalroliaLogin).Assembly.GetManifestResourceStream("SelteVik.JalroliaLogo")!;
        using Bitmap source = new(resource);
        return new(source);
    });

    /// <summary>
    /// Opens the URL with the shell's default handler; if the shell cannot start it, the URL is
    /// shown in a message box so the user can still reach it.
    /// </summary>
    internal static void OpenPortal(string url)
    {
        try
        {
            using System.Diagnostics.Process _ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true
            })!;
        }
        catch (Win32Exception)
        {
            MessageBox.Show(url, "JALROLIA");
        }
    }

    private void SetStatus(string message, bool error = true)
    {
        statusKey = message;
        status.Text = L.T(message);
        status.ForeColor = error ? Theme.Danger : Theme.Muted;
        // An empty message hides the label; the colour marks errors in the danger colour and
        // progress notes in the muted colour.
        status.Visible = message.Length > 0;
    }

    private async Task Run(Func<Task> action)
    {
        // A second click while an action is pending is ignored rather than queued.
        if (busy)
            return;
        busy = true;
        // The language and uninstall controls are disabled as well, so the mode and labels cannot
        // change mid-request; the Google cancel button is left out because the Google handler
        // manages it.
        submit.Enabled = back.Enabled = resend.Enabled = google.Enabled = language.Enabled = uninstall.Enabled = false;
        SetStatus("Menyambung ke JALROLIA…", false);
        try
        {
            await action();
            // `CompleteSignIn` closes the form during the action, so controls are touched only if
            // the form has not been disposed by then.
            if (!IsDisposed)
                SetStatus("");
        }
        catch (AccountError exception)
        {
            if (!IsDisposed)
                SetStatus(exception.Message);
        }
        catch (Exception exception) when (JalroliaAccount.IsServiceError(exception))
        {
            if (!IsDisposed)
                SetStatus("Periksa sambungan anda dan cuba lagi.");
        }
        finally
        {
            busy = false;
            if (!IsDisposed)
            {
                submit.Enabled = back.Enabled = resend.Enabled = google.Enabled = language.Enabled = uninstall.Enabled = true;
            }
        }
    }
}
