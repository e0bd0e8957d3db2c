namespace SelteVik;

sealed partial class Dashboard : Form
{
    readonly Label accountEmail = UI.Label("", 15f, Theme.Ink, bold: true, ellipsis: true);
    bool checkingAccount;
    bool signingIn;

    Control BuildAccount()
    {
        var (page, content) = UI.Page();
        var card = UI.Card("Akaun JALROLIA", "SelteVik menggunakan akaun jalrolia.com anda. Ciri PRO memerlukan Pelan JALROLIA yang aktif.", "\uE77B");
        card.Controls.Add(accountEmail);
        card.Controls.Add(membershipStatus);
        card.Controls.Add(membershipNotice);
        refreshMembership.Click += async (_, _) =>
        {
            refreshMembership.Enabled = false;
            membershipNotice.Text = L.T("Menyemak…");
            await account.RefreshAsync();
            refreshMembership.Enabled = true;
            ShowMembership();
        };
        var portal = UI.Button("Buka portal JALROLIA");
        portal.Click += (_, _) => JalroliaLogin.OpenPortal(JalroliaAccount.Portal);
        var signOut = UI.Button("Log keluar", false, Theme.Danger);
        signOut.Click += async (_, _) =>
        {
            if (working > 0 || busy)
            {
                MessageBox.Show(this, L.T("Tunggu sehingga tindakan semasa selesai."), Text);
                return;
            }
            await account.SignOutAsync();
            SignInAgain();
        };
        card.Controls.Add(UI.Row(refreshMembership, portal, signOut));
        content.Controls.Add(card);
        ShowMembership();
        return page;
    }

    /// <summary>Shows the account's e-mail and plan, and locks or unlocks the PRO pages.</summary>
    void ShowMembership()
    {
        accountEmail.Text = account.Email;
        membershipStatus.Text = L.T(account.Premium ? "Pelan JALROLIA aktif" : "Tiada pelan aktif");
        membershipStatus.ForeColor = account.Premium ? Theme.Accent : Theme.Warn;
        membershipNotice.Text = L.T(account.Premium
            ? "Semua ciri PRO tersedia."
            : "Ciri bertanda PRO memerlukan Pelan JALROLIA. Langgan di portal, kemudian pilih Semak status pelan.");
        if (optAuto is not null) optAuto.Enabled = account.Premium;
        UpdateProBadges();
    }

    /// <summary>
    /// Refreshes the account every AccountRefreshInterval and says whether it is still signed in;
    /// when it is not, the user is asked to sign in again.
    /// </summary>
    bool CheckAccount()
    {
        if (!checkingAccount && Environment.TickCount64 >= nextAccountCheck) RefreshAccount();
        if (account.SignedIn) return true;
        // Posted, so the sign-in dialog does not run inside the timer tick.
        if (!signingIn) BeginInvoke(SignInAgain);
        return false;
    }

    async void RefreshAccount()
    {
        checkingAccount = true;
        nextAccountCheck = Environment.TickCount64 + AccountRefreshInterval;
        try { await account.RefreshAsync(); }
        finally { checkingAccount = false; }
        if (!IsDisposed) ShowMembership();
    }

    /// <summary>
    /// Hides the dashboard behind the sign-in dialog; a cancelled dialog closes SelteVik (and
    /// uninstalls it when the dialog says so).
    /// </summary>
    void SignInAgain()
    {
        if (signingIn || IsDisposed || UninstallRequested) return;
        signingIn = true;
        var visible = Visible;
        Hide();
        var signedIn = Program.SignIn(account, out var uninstall);
        signingIn = false;
        if (signedIn)
        {
            nextAccountCheck = Environment.TickCount64 + AccountRefreshInterval;
            ShowMembership();
            if (visible) ShowWindow();
            return;
        }
        UninstallRequested = uninstall;
        ExitFromTray();
    }

    /// <summary>
    /// Asks the service whether the plan is active; when it is not, says so and offers the account
    /// page.
    /// </summary>
    async Task<bool> VerifyPremiumAsync()
    {
        var pro = await account.AuthorizePremiumAsync();
        if (IsDisposed) return pro;
        ShowMembership();
        if (pro) return true;
        if (UI.Ask(this, "Ciri PRO ini memerlukan Pelan JALROLIA yang aktif. Buka halaman akaun untuk menyemak pelan anda?", "Buka akaun", MessageBoxIcon.Information))
        {
            ShowWindow();
            ShowPage("account");
        }
        return false;
    }
}
