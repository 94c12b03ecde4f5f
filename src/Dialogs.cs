/*
 * Two modal WinForms dialogs. IpDialog edits one device's network settings, either DHCP or a fixed
 * address, mask, gateway and DNS. It prefills the fields from the device or from a local interface
 * and can search for a free address. On Apply it validates the fields, checks that a changed
 * address is not taken, and sends the settings through the scanner. A shared busy flag spans every
 * await: it disables the controls, blocks re-entry and cancels closing. LoginDialog collects a
 * user name and password for a host, and a test hook can fill it in and confirm it automatically.
 */
using LanviLia.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LanviLia
{
/// <summary>
/// The IP dialog: a fixed address or DHCP for one device, asking for the password only when
/// the device has one.
/// </summary>
internal sealed class IpDialog : Form
{
    private readonly AppServices services;
    /// <summary>
    /// The device being configured; its Mac identifies it to the address check, the suggestion
    /// search and SetIpAsync.
    /// </summary>
    private readonly MidalinDevice device;
    /// <summary>
    /// Either the device's own interface or the first entry of services.Nics, and it can be null.
    /// Suggest, EnableFields and the Shown handler test for null. Prefill never reads it when null,
    /// because useIt is then true.
    /// </summary>
    private readonly LocalNic nic;

    private readonly CheckBox dhcp;
    private readonly TextBox ip;
    private readonly TextBox mask;
    private readonly TextBox gateway;
    private readonly TextBox dns;
    private readonly TextBox password;
    private readonly Label note;
    private readonly Button apply;
    private readonly Button cancel;
    private readonly Button suggest;

    /// <summary>
    /// True while an address check, suggestion or send is awaited. It greys out the inputs, makes
    /// Apply and Suggest return at once, and cancels FormClosing.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set by every ip TextChanged after Prefill. Suggest clears it before awaiting, so a true
    /// value afterwards means the user typed while the search ran.
    /// </summary>
    private bool typed;

    /// <summary>The dialog's outcome, when closed with DialogResult.OK — what the caller shows.</summary>
    public string Outcome { get; private set; }

    /// <summary>
    /// Types an address and runs Apply, for the test hook. Waits while busy first.
    /// </summary>
    public async void TypeAndApply(string address)
    {
        // Polls up to 100 times at 100 ms, about 10 seconds, for a running operation to end. It
        // then goes on regardless, and Apply itself returns if still busy.
        for (int waited = 0; waited < 100 && busy; waited++)
        {
            await Task.Delay(100);
        }
        string[] parts = address.Split('/');
        ip.Text = parts[0];
        if (parts.Length > 1)
        {
            gateway.Text = parts[1];
        }
        if (parts.Length > 2)
        {
            dns.Text = parts[2];
        }
        Apply();
    }

    /// <summary>
    /// Lays out every control by hand with absolute positions. y runs down the form and each block
    /// adds its height before the next is placed.
    /// </summary>
    public IpDialog(AppServices services, MidalinDevice device)
    {
        this.services = services;
        this.device = device;
        nic = device.Nic ?? services.Nics.FirstOrDefault();

        Text = L.T("ip.title");
        Font = Theme.Ui;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White;
        AutoScaleMode = AutoScaleMode.None;
        // The form is taller when the password row is visible.
        ClientSize = new Size(Theme.S(440), Theme.S(device.PasswordSet ? 424 : 388));

        int left = Theme.S(20);
        int y = Theme.S(16);
        int labelW = Theme.S(120);
        int fieldX = left + labelW;
        int fieldW = Theme.S(170);
        int row = Theme.S(32);

        Label title = new Label { Text = device.Title, Font = Theme.Bold,
            ForeColor = Theme.Graphite, AutoSize = true, Location = new Point(left, y), UseMnemonic = false };
        // Shows the current address with its prefix length, or the no-address text when device.Ip
        // is 0.
        Label address = new Label
        {
            Text = L.T("ip.for", device.Mac,
                device.Ip != 0 ? Ip4.Text(device.Ip) + "/" + Ip4.PrefixLength(device.Mask) : L.T("list.noaddress")),
            Font = Theme.Small, ForeColor = Theme.Muted, AutoSize = true,
            Location = new Point(left, y + Theme.S(20)), UseMnemonic = false
        };
        y += Theme.S(52);

        dhcp = new CheckBox { Text = L.T("ip.dhcp"), AutoSize = true, Location = new Point(left, y), Checked = false };
        // Toggling DHCP re-runs EnableFields, greying the four address boxes while DHCP is
        // checked.
        dhcp.CheckedChanged += (s, e) => EnableFields();
        y += Theme.S(34);

        // Field adds its label and box to Controls itself and advances y. That is why ip, mask,
        // gateway and dns are missing from the AddRange below.
        ip = Field(L.T("ip.address"), left, fieldX, fieldW, ref y, row);
        suggest = Theme.Button(L.T("ip.suggest"), false);
        // Placed just right of the address box and raised 3 units so the button lines up with it.
        suggest.Location = new Point(fieldX + fieldW + Theme.S(8), ip.Top - Theme.S(3));
        suggest.Click += (s, e) => Suggest(asked: true);

        mask = Field(L.T("ip.mask"), left, fieldX, fieldW, ref y, row);
        gateway = Field(L.T("ip.gateway"), left, fieldX, fieldW, ref y, row);
        dns = Field(L.T("ip.dns"), left, fieldX, fieldW, ref y, row);

        y += Theme.S(6);
        Label passwordLabel = new Label { Text = L.T("ip.password"), AutoSize = true,
            Location = new Point(left, y + Theme.S(3)) };
        password = new TextBox { Location = new Point(fieldX, y), Width = fieldW,
            UseSystemPasswordChar = true };
        // With a password row the hint sits below the box; without one it takes the row where the
        // box would be.
        Label passwordHint = new Label { Text = device.PasswordSet ? L.T("ip.password.hint") : L.T("ip.password.default"),
            Font = Theme.Small, ForeColor = Theme.Muted, AutoSize = true,
            MaximumSize = new Size(Theme.S(400), 0),
            Location = new Point(left, device.PasswordSet ? y + Theme.S(28) : y + Theme.S(3)) };
        // Hidden for devices without a password. Apply reveals it after a WrongPassword answer.
        passwordLabel.Visible = password.Visible = device.PasswordSet;
        y += device.PasswordSet ? Theme.S(56) : Theme.S(28);

        note = new Label { AutoSize = false, Location = new Point(left, y), Size = new Size(ClientSize.Width - 2 * left, Theme.S(64)),
            ForeColor = Theme.Muted, UseMnemonic = false };

        apply = Theme.Button(L.T("ip.apply"), true);
        cancel = Theme.Button(L.T("ip.cancel"), false);
        // Right-aligned pair: apply starts 190 from the right margin and is 92 wide, ending 98
        // from it. Cancel starts 92 from the margin, so the gap is 6.
        apply.Location = new Point(ClientSize.Width - left - Theme.S(190), ClientSize.Height - Theme.S(46));
        cancel.Location = new Point(ClientSize.Width - left - Theme.S(92), ClientSize.Height - Theme.S(46));
        apply.Size = cancel.Size = new Size(Theme.S(92), Theme.S(30));
        apply.AutoSize = cancel.AutoSize = false;
        apply.Margin = cancel.Margin = Padding.Empty;
        apply.Click += (s, e) => Apply();
        cancel.Click += (s, e) => Close();

        AcceptButton = apply;
        CancelButton = cancel;

        Controls.AddRange(new Control[] { title, address, dhcp, suggest,
            passwordLabel, password, passwordHint, note, apply, cancel });

        // Runs before the TextChanged hook so the prefilled address does not count as typed.
        Prefill();
        ip.TextChanged += (s, e) => typed = true;

        // Cancels every close attempt, including the title-bar button, while an operation runs.
        FormClosing += (s, e) => e.Cancel = busy;
        Shown += (s, e) =>
        {
            ip.Focus();
            ip.SelectAll();
            // Only devices flagged OtherBlock get an automatic suggestion on show, and only when
            // there is an interface to pick from.
            if (device.OtherBlock && nic != null)
            {
                Suggest(asked: false);
            }
        };
    }

    private TextBox Field(string label, int x, int fieldX, int width, ref int y, int row)
    {
        Controls.Add(new Label { Text = label, AutoSize = true,
            Location = new Point(x, y + Theme.S(3)) });
        TextBox field = new TextBox { Location = new Point(fieldX, y), Width = width, MaxLength = 15 };
        Controls.Add(field);
        y += row;
        return field;
    }

    /// <summary>
    /// The device's own numbers when it is reachable; otherwise the local interface's.
    /// </summary>
    private void Prefill()
    {
        // Uses the device's values when it is reachable, or when there is no interface to fall
        // back on. When unreachable with an interface, the address box stays empty and the rest
        // comes from the interface.
        bool useIt = device.Reachable || nic == null;
        dhcp.Checked = useIt && device.Dhcp;
        ip.Text = useIt && device.Ip != 0 ? Ip4.Text(device.Ip) : "";
        // A zero mask is never shown when useIt holds: it falls back to the interface mask, or to
        // the fixed constant when there is no interface.
        mask.Text = Ip4.Text(useIt && device.Mask != 0 ? device.Mask
            : nic == null ? 0xFFFFFF00u : nic.Mask);
        gateway.Text = Ip4.Text(useIt ? device.Gateway : nic.Gateway);
        // For the interface case, DNS falls back to the gateway when the interface reports DNS as
        // 0.
        dns.Text = Ip4.Text(useIt ? device.Dns : nic.Dns != 0 ? nic.Dns : nic.Gateway);
        EnableFields();
    }

    /// <summary>
    /// The address boxes are editable only without DHCP and while idle. Suggest also needs an
    /// interface. The DHCP box, password and Apply depend only on busy.
    /// </summary>
    private void EnableFields()
    {
        bool editable = !dhcp.Checked && !busy;
        ip.Enabled = mask.Enabled = gateway.Enabled = dns.Enabled = editable;
        suggest.Enabled = editable && nic != null;
        dhcp.Enabled = password.Enabled = apply.Enabled = !busy;
    }

    private void Say(string text, Color color)
    {
        note.ForeColor = color;
        note.Text = text;
    }

    /// <summary>
    /// Cancel is disabled with everything else, so the dialog cannot be dismissed mid-operation.
    /// </summary>
    private void SetBusy(bool on)
    {
        busy = on;
        cancel.Enabled = !on;
        EnableFields();
    }

    /// <summary>
    /// Offers a free address in the local interface's network. "asked" is a click on the
    /// button, which moves past the address already shown.
    /// </summary>
    private async void Suggest(bool asked)
    {
        if (busy || nic == null)
        {
            return;
        }

        // From here busy stays true until the search returns; the Shown call and button clicks
        // both pass through this guard.
        SetBusy(true);
        Say(L.T("ip.suggesting", Ip4.Text(nic.Ip & nic.Mask) + "/" + Ip4.PrefixLength(nic.Mask)), Theme.Muted);
        typed = false;

        uint start = (nic.Ip & nic.Mask) + 100;
        // Counting from what the address box already holds, when that lies in the network.
        if (Ip4.TryParse(ip.Text, out uint shown) && nic.Holds(shown))
        {
            // A click starts one past the shown address, so repeated clicks walk forward. The
            // automatic call may offer the shown address itself.
            start = asked ? shown + 1 : shown;
        }

        uint suggested = await AddressCheck.SuggestAsync(nic, start, device.Mac,
            services.Registry.Snapshot(), services.Arp, 24);

        // A disposed form has no controls left to update, so the result is dropped.
        if (IsDisposed)
        {
            return;
        }

        SetBusy(false);

        // A result of 0 means nothing free was found; the message names the start address.
        if (suggested == 0)
        {
            Say(L.T("ip.nosuggest", Ip4.Text(start)), Theme.Warn);
            return;
        }

        // A typed address survives the automatic suggestion but not a click. Writing ip.Text
        // raises TextChanged and sets typed, hence the reset below.
        if (!typed || asked)
        {
            ip.Text = Ip4.Text(suggested);
            mask.Text = Ip4.Text(nic.Mask);
            // The gateway comes with it whenever the typed one is not on that network.
            if (!Ip4.TryParse(gateway.Text, out uint typedGateway) || !nic.Holds(typedGateway))
            {
                gateway.Text = Ip4.Text(nic.Gateway);
            }
            typed = false;
        }

        Say(L.T("ip.suggested", Ip4.Text(suggested)), Theme.Good);
    }

    /// <summary>Reads an address field, saying what is wrong with it and putting the cursor there.</summary>
    private bool Read(TextBox box, out uint value, bool emptyIsZero = false)
    {
        // Used for gateway and DNS: an empty or whitespace-only box reads as 0 instead of a format
        // error.
        if (emptyIsZero && box.Text.Trim().Length == 0)
        {
            value = 0;
            return true;
        }
        if (Ip4.TryParse(box.Text, out value))
        {
            return true;
        }
        Say(L.T("ip.err.format", box.Text.Trim()), Theme.Red);
        box.Focus();
        box.SelectAll();
        return false;
    }

    /// <summary>
    /// Checks the fields, checks that a new address is free, then sends the settings to the device.
    /// </summary>
    private async void Apply()
    {
        if (busy)
        {
            return;
        }

        // With DHCP checked, the field checks are skipped and only the password rule applies.
        NetSettings settings = new NetSettings { Dhcp = dhcp.Checked };

        if (!settings.Dhcp)
        {
            // Short-circuits in field order, so only the first bad field is reported and focused.
            if (!Read(ip, out settings.Ip)
                || !Read(mask, out settings.Mask)
                || !Read(gateway, out settings.Gateway, emptyIsZero: true)
                || !Read(dns, out settings.Dns, emptyIsZero: true))
            {
                return;
            }
            // Checks mask, network, broadcast and gateway placement; a null text means no problem.
            string problem = ProblemText(Proto.CheckNet(settings.Ip, settings.Mask, settings.Gateway));
            if (problem != null)
            {
                Say(problem, Theme.Red);
                return;
            }
        }

        // A device without a password gets a fixed string instead of the hidden box's text, until
        // it refuses that string and the box is shown.
        string pass = device.PasswordSet || password.Visible ? password.Text : Proto.DefaultPassword;
        // An empty string is caught here before any network traffic, with the cursor put in the
        // password box.
        if (pass.Length == 0)
        {
            Say(L.T("ip.err.nopassword"), Theme.Red);
            password.Focus();
            return;
        }

        // Every return below passes through the finally, which clears busy unless the form is
        // gone.
        SetBusy(true);
        try
        {
            // The address check runs only for a fixed address that differs from the device's
            // current one. Re-applying the same address skips it.
            if (!settings.Dhcp && settings.Ip != device.Ip)
            {
                Say(L.T("ip.checking", Ip4.Text(settings.Ip)), Theme.Muted);
                List<LocalNic> nics = services.Nics;
                AddressVerdict verdict = await AddressCheck.CheckAsync(settings.Ip, device.Mac, nics,
                    services.Registry.Snapshot(), services.Arp, true);
                string text = Ip4.Text(settings.Ip);
                // Taken, own-computer and other-device verdicts stop with a message. NotCheckable
                // asks OK/Cancel and continues only on OK. Any other state falls through to
                // sending.
                switch (verdict.State)
                {
                    case AddressState.InUse:
                        Say(verdict.Owner == null ? L.T("ip.inuse.ping", text) : L.T("ip.inuse", text, verdict.Owner), Theme.Red);
                        return;
                    case AddressState.ThisComputer:
                        Say(L.T("ip.inuse.self", text), Theme.Red);
                        return;
                    case AddressState.OtherMidalin:
                        Say(L.T("ip.inuse.midalin", text, verdict.Owner), Theme.Red);
                        return;
                    case AddressState.NotCheckable:
                        if (MessageBox.Show(this, L.T("ip.notcheckable", text), L.T("ip.title"),
                                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                        {
                            Say("", Theme.Muted);
                            return;
                        }
                        break;
                }
            }

            Say(L.T("ip.sending"), Theme.Muted);
            SetIpOutcome answer;
            // A one-shot timer: if the send is still running after 3.5 seconds it shows the
            // waiting text. It is disposed whether the send returns or throws.
            Timer waiting = new Timer { Interval = 3500 };
            waiting.Tick += (s, e) =>
            {
                waiting.Stop();
                if (busy)
                {
                    Say(L.T("ip.waiting"), Theme.Muted);
                }
            };
            waiting.Start();
            try
            {
                answer = await services.Scanner.SetIpAsync(device.Mac, pass, settings, 15000);
            }
            finally
            {
                waiting.Dispose();
            }

            if (IsDisposed)
            {
                return;
            }

            switch (answer.Result)
            {
                // Without confirmation the outcome says so; otherwise it reports DHCP or the new
                // address. busy is cleared first because FormClosing would otherwise cancel the
                // Close.
                case SetIpResult.Ok:
                    Outcome = !answer.Confirmed ? L.T("ip.res.unconfirmed")
                        : settings.Dhcp ? L.T("ip.done.dhcp", device.Title)
                        : L.T("ip.done", device.Title, Ip4.Text(settings.Ip));
                    busy = false;
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                // Revealing the box makes the next Apply send its text instead of the default
                // string.
                case SetIpResult.WrongPassword:
                    Say(L.T("ip.res.auth"), Theme.Red);
                    password.Visible = true;
                    password.Focus();
                    password.SelectAll();
                    return;
                case SetIpResult.InUse:
                    Say(L.T("ip.inuse.device", Ip4.Text(settings.Ip)), Theme.Red);
                    return;
                case SetIpResult.BadValues:
                    Say(L.T("ip.res.bad"), Theme.Red);
                    return;
                case SetIpResult.Closed:
                    Say(L.T("ip.res.closed"), Theme.Red);
                    return;
                case SetIpResult.Busy:
                    Say(L.T("ip.res.busy"), Theme.Warn);
                    return;
                // Covers every result not listed above with the no-answer message.
                default:
                    Say(L.T("ip.res.noanswer"), Theme.Red);
                    return;
            }
        }
        finally
        {
            // After the Ok path busy is already false, so this only restores the controls on the
            // error and cancel paths.
            if (!IsDisposed && busy)
            {
                SetBusy(false);
            }
        }
    }

    /// <summary>
    /// Maps the validation result to a message; None maps to null, and any unlisted value maps to
    /// the generic address error.
    /// </summary>
    private static string ProblemText(NetProblem problem)
    {
        switch (problem)
        {
            case NetProblem.None:
                return null;
            case NetProblem.Mask:
                return L.T("ip.err.mask");
            case NetProblem.NetworkAddress:
                return L.T("ip.err.network");
            case NetProblem.BroadcastAddress:
                return L.T("ip.err.broadcast");
            case NetProblem.GatewayOutside:
                return L.T("ip.err.gwoutside");
            case NetProblem.GatewaySame:
                return L.T("ip.err.gwsame");
            default:
                return L.T("ip.err.address");
        }
    }
}

/// <summary>Asks for a user name and password for a host.</summary>
internal sealed class LoginDialog : Form
{
    private readonly TextBox user;
    private readonly TextBox password;

    /// <summary>
    /// Trimmed, unlike Password, which is returned exactly as typed.
    /// </summary>
    public string User
    {
        get { return user.Text.Trim(); }
    }

    public string Password
    {
        get { return password.Text; }
    }

    /// <summary>
    /// The wrong flag adds a red line and 24 units of height, 250 against 226.
    /// </summary>
    public LoginDialog(string host, string userName, bool wrong)
    {
        Text = L.T("login.title");
        Font = Theme.Ui;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(Theme.S(400), Theme.S(wrong ? 250 : 226));

        int left = Theme.S(20);
        int y = Theme.S(16);
        int fieldX = left + Theme.S(120);
        int fieldW = Theme.S(220);

        Label text = new Label { Text = L.T("login.text", host), AutoSize = true,
            MaximumSize = new Size(ClientSize.Width - 2 * left, 0),
            Location = new Point(left, y), UseMnemonic = false };
        Controls.Add(text);
        y += Theme.S(34);

        if (wrong)
        {
            Controls.Add(new Label { Text = L.T("login.wrong"), ForeColor = Theme.Red, AutoSize = true,
                Location = new Point(left, y), UseMnemonic = false });
            y += Theme.S(24);
        }

        Controls.Add(new Label { Text = L.T("login.user"), AutoSize = true,
            Location = new Point(left, y + Theme.S(3)) });
        user = new TextBox { Location = new Point(fieldX, y), Width = fieldW, Text = userName };
        y += Theme.S(32);

        Controls.Add(new Label { Text = L.T("login.password"), AutoSize = true,
            Location = new Point(left, y + Theme.S(3)) });
        password = new TextBox { Location = new Point(fieldX, y), Width = fieldW, UseSystemPasswordChar = true };
        y += Theme.S(36);

        Controls.Add(new Label { Text = L.T("login.hint"), Font = Theme.Small, ForeColor = Theme.Muted, AutoSize = true,
            MaximumSize = new Size(ClientSize.Width - 2 * left, 0),
            Location = new Point(left, y), UseMnemonic = false });

        Button ok = Theme.Button(L.T("login.ok"), true);
        Button cancel = Theme.Button(L.T("ip.cancel"), false);
        ok.AutoSize = cancel.AutoSize = false;
        ok.Size = cancel.Size = new Size(Theme.S(92), Theme.S(30));
        ok.Margin = cancel.Margin = Padding.Empty;
        ok.Location = new Point(ClientSize.Width - left - Theme.S(190), ClientSize.Height - Theme.S(46));
        cancel.Location = new Point(ClientSize.Width - left - Theme.S(92), ClientSize.Height - Theme.S(46));
        // These DialogResult values close the modal dialog directly, with no click handlers.
        ok.DialogResult = DialogResult.OK;
        cancel.DialogResult = DialogResult.Cancel;

        AcceptButton = ok;
        CancelButton = cancel;

        // The labels were added one by one above; only the boxes and buttons remain.
        Controls.AddRange(new Control[] { user, password, ok, cancel });

        // Focus goes to the password, since the user name arrives prefilled from userName.
        Shown += (s, e) => password.Focus();

        // Test hook: "user:password", confirmed on its own after a moment.
        string test = WebPanel.TestLogin;
        // Cleared on read so only the next dialog uses it. The split is at the first colon, so the
        // password may itself contain colons.
        if (test != null)
        {
            WebPanel.TestLogin = null;
            int colon = test.IndexOf(':');
            user.Text = test.Substring(0, colon);
            password.Text = test.Substring(colon + 1);
            Timer soon = new Timer { Interval = 900 };
            // Fires once after 900 ms: the timer disposes itself, and setting DialogResult closes
            // the modal dialog as if OK were clicked.
            soon.Tick += (s, e) =>
            {
                soon.Dispose();
                DialogResult = DialogResult.OK;
            };
            soon.Start();
        }
    }
}
}
