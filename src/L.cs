/*
 * Turns message keys into user-facing text in English or Turkish, using two fixed key-to-text
 * tables. A current language, set with Use or taken from the system UI culture by UseSystem,
 * decides which table T reads, while Has and Keys take the language as an argument instead. T
 * returns the stored text, or the key in square brackets when the current table lacks it, and its
 * overload with arguments fills in numbered placeholders. State, Setting and Value build a
 * prefixed key (st., set., val.) from a raw word and fall back to that raw word when no
 * translation exists, so unknown words still show as they arrived.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanviLia
{
    // Language selection. English and Turkish are the languages of this
    // program.
    public static class L
    {
        /// <summary>
        /// Always either "en" or "tr". It starts as "en", and its private setter is reached only
        /// through Use, which maps every other input to "en". T, State, Setting and Value read it
        /// on each call, so a switch affects the next lookup. Text a caller has already fetched
        /// stays in the old language until it is read again.
        /// </summary>
        public static string Language { get; private set; } = "en";

        /// <summary>
        /// Selects the table used by later lookups. Only the exact string "tr" picks Turkish. "TR",
        /// "tr-TR", an empty string and null all fall back to English, so callers must pass a
        /// lower-case two-letter code.
        /// </summary>
        public static void Use(string language)
        {
            // The == comparison is ordinal and case-sensitive. A null argument compares unequal
            // without throwing, so Use(null) leaves the program in English rather than failing.
            Language = language == "tr" ? "tr" : "en";
        }

        /// <summary>
        /// Follows the user-interface culture of the calling thread, not its formatting culture, so
        /// a Turkish interface on a machine with English number formats still selects Turkish.
        /// </summary>
        public static void UseSystem()
        {
            // TwoLetterISOLanguageName gives "tr" for Turkish cultures such as tr-TR, which Use
            // accepts. Any other culture falls back to English: de-DE gives "de", and the
            // invariant culture gives "iv".
            Use(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        }

        /// <summary>
        /// Looks up the template for the current language and fills its numbered placeholders. The
        /// arguments are positional and shared by both languages, so a template may place them in a
        /// different order. For example, the Turkish hid.fw.confirm puts {1} before {0} and still
        /// receives the same three arguments as the English one.
        /// </summary>
        public static string T(string key, params object[] args)
        {
            // The inner call binds to the one-argument overload, not back to this one, because its
            // non-expanded form is the better match. Numbers and dates in args are formatted with
            // CurrentCulture, which can differ from Language. string.Format throws FormatException
            // when a template names an index beyond args, e.g. dev.otherblock.text (which uses {0}
            // and {1}) given a single argument. Extra arguments are ignored. A missing key yields
            // "[key]", which passes through formatting unchanged as long as the key itself
            // contains no braces.
            return string.Format(CultureInfo.CurrentCulture, T(key), args);
        }

        // T(key) without formatting.
        public static string T(string key) { string t; var d = Language == "tr" ? Tr : En; return d.TryGetValue(key, out t) ? t : "[" + key + "]"; }

        /// <summary>
        /// Reports whether one language's table holds a key, without reading Language and without
        /// any fallback. The language rule is the same as in Use: "tr" picks Turkish, and every
        /// other value, null included, picks English. Unlike T, this lets a caller tell a real
        /// translation apart from the bracketed text T returns for a missing key.
        /// </summary>
        public static bool Has(string language, string key)
        {
            // Key matching is ordinal and case-sensitive. A null key makes ContainsKey throw
            // ArgumentNullException, as the lookup in T does.
            return (language == "tr" ? Tr : En).ContainsKey(key);
        }

        /// <summary>
        /// Exposes the key set of one table, choosing the table the same way Has does. Comparing
        /// Keys("en") with Keys("tr") shows keys present in only one language. Such a key would
        /// appear as "[key]" in the other language, because T never looks up a missing Turkish key
        /// in the English table.
        /// </summary>
        public static IEnumerable<string> Keys(string language)
        {
            // Returns the dictionary's live key collection, not a copy. Dictionary does not define
            // its enumeration order, so callers cannot rely on it matching the order of the
            // initializers below.
            return (language == "tr" ? Tr : En).Keys;
        }

        /// <summary>
        /// Translates a status word sent by a device into the current language. For example, "queue
        /// full" becomes "kuyruk dolu" in Turkish, and "setup window" becomes "setup window open"
        /// even in English. Null or empty input yields an empty string, so a device without a
        /// status shows nothing.
        /// </summary>
        public static string State(string word)
        {
            // Without this check, null would come back as null, because "st." + null is just
            // "st.", which no table holds, and the fallback returns the word itself. With the
            // check, both null and "" become "".
            if (string.IsNullOrEmpty(word)) return "";
            // The word is used exactly as received, spaces and case included. "SQL not connected"
            // matches st.SQL not connected, but "Ready" or "ready " with a trailing space match
            // nothing and are shown raw.
            var key = "st." + word;
            // An unknown word is returned unchanged, so a status the tables do not list still
            // appears, untranslated, in either language. Has receives Language and T reads it, so
            // the check and the lookup use the same table.
            return Has(Language, key) ? T(key) : word;
        }

        /// <summary>
        /// Gives the display label of a setting name, e.g. "BAUD" becomes "Serial speed (baud)" or
        /// "Seri hız (baud)". A name with no set. entry is shown as the raw name. A null name gives
        /// null, because "set." + null is "set.", which is not a key.
        /// </summary>
        public static string Setting(string key)
        {
            // The prefixed key is built twice with the same result. The text is read only after
            // Has confirms the entry exists, so the "[key]" form that T produces for missing keys
            // never reaches the caller.
            return Has(Language, "set." + key) ? T("set." + key) : key;
        }

        /// <summary>
        /// Gives the display text of one setting's value. The key combines setting and value, so
        /// the same value word can be translated per setting. FLOW NONE and SUFFIX NONE both give
        /// "None" or "Yok", while TERM CR stays "CR" in both languages.
        /// </summary>
        public static string Value(string key, string value)
        {
            // For example, setting "LAYOUT" with value "TRQ" builds "val.LAYOUT.TRQ", shown as
            // "Turkish Q" or "Türkçe Q". A value with no entry, such as "9600" for BAUD, builds
            // "val.BAUD.9600", finds nothing and is returned exactly as given.
            var id = "val." + key + "." + value;
            // Values match case-sensitively, so "rtscts" does not find val.FLOW.RTSCTS and is
            // shown raw. A null value yields null, since the built key then ends in a bare dot
            // that no entry has.
            return Has(Language, id) ? T(id) : value;
        }

        /// <summary>
        /// English table, built once when the class is first used. Interface texts are grouped by
        /// prefix (app., list., menu., about., welcome., dev., web., login., ip., hid., tok.), and
        /// the set., val. and st. keys serve the lookups above. Entries with {n} placeholders must
        /// go through the formatting overload of T; T(key) leaves the braces in the text. Tokens
        /// such as &lt;STX&gt; or &lt;$HH&gt; are plain text that string.Format leaves alone. A
        /// duplicate key here would make Add throw during type initialization, leaving L unusable.
        /// </summary>
        static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            { "app.title", "LanviLia" },
            { "list.scan", "Scan" },
            { "list.scanning", "Scanning…" },
            { "list.count", "{0} device(s)" },
            { "list.none", "No Midalin found yet.\n\nPlug the device into the network or into a USB port of this computer. The list fills by itself." },
            { "list.usb", "USB" },
            { "list.otherblock", "other IP block" },
            { "list.dhcp", "DHCP" },
            { "list.noaddress", "no address yet" },
            { "list.nosn", "no serial number" },

            { "menu.open", "Open" },
            { "menu.ip", "Change IP address…" },
            { "menu.browser", "Open in the browser" },
            { "menu.firmware", "Update firmware…" },
            { "menu.copyip", "Copy IP address" },
            { "menu.copysn", "Copy serial number" },
            { "menu.language", "Language" },
            { "menu.about", "About" },
            { "about.text", "LanviLia {0}\n\nFinds Midalin devices on the network and on USB, sets their IP address, opens their web interface and makes the settings of the USB models.\n\nÖrnek Yazılım\nwww.devicemaker.example" },

            { "welcome.text", "The devices this computer can see are listed on the left.\n\n•  Double-click a device to open it here. Several devices can be open at once.\n•  A faded device is on the network but in another IP block: give it an address of your own block with “Change IP address”.\n•  The USB models (RS232-HID, USB-HID) show their settings here." },

            { "dev.firmware", "Firmware" },
            { "dev.changeip", "Change IP address…" },
            { "dev.openbrowser", "Open in the browser" },
            { "dev.reload", "Reload" },
            { "dev.gone", "This device is no longer seen. Check its cable and power; the page comes back when the device does." },
            { "dev.otherblock.title", "This device is in another IP block" },
            { "dev.otherblock.text", "The device is at {0}, this computer at {1}. They can see each other but cannot talk, so the web interface cannot be opened yet.\n\nGive the device an address of this computer's block. The address of this computer does not have to change." },
            { "dev.noaddress.text", "The device has no address yet: it is set to DHCP and no DHCP server answered. Give it a fixed address." },
            { "dev.closed.title", "The web interface of this device is closed" },
            { "dev.closed.text", "Midalin ETH-HID keeps its web interface closed while it works. To open it, press the RESET button twice within 4 seconds: the setup window stays open for 15 minutes (the light blinks cyan), and this page opens by itself.\n\nThe IP address can also be changed only while the setup window is open." },
            { "dev.usbconsole.title", "This device is set up over the network" },
            { "dev.usbconsole.text", "Right now it is connected by its USB-C port. That port is for service: it only tells who the device is, and no setting can be made through it. Connect the device like this:" },
            { "dev.usbconsole.step1", "Unplug the USB-C cable" },
            { "dev.usbconsole.step2", "Plug in the 12 V power adapter" },
            { "dev.usbconsole.step3", "Plug in the network cable" },
            { "dev.usbconsole.after", "In a few seconds the device appears in the list with its address, and its page opens here." },
            { "dev.usbconsole.notseen", "If it does not, check both ends of the network cable and that this computer and the device are on the same network." },
            { "dev.usbconsole.hid", "The device is on its service port, not working as a keyboard. Unplug it and plug it in again to use it." },
            { "dev.oldfw.title", "This firmware has no settings channel" },
            { "dev.oldfw.text", "The device works as a keyboard, but its firmware is older than the one LanviLia talks to. Its settings are made with the setup barcodes. Ask the manufacturer for a firmware update." },
            { "dev.oldfw.eth", "The device is connected to this computer as a keyboard, but its firmware is older than the one LanviLia talks to: it does not answer the network scan and cannot be updated over USB.\n\nIts settings are made from its web interface: press the RESET button twice within 4 seconds and open the device's address in a browser (factory address 192.168.3.100). Ask the manufacturer for a firmware update." },
            { "hid.nosettings", "The settings of this model are made from its web interface. Over USB only its firmware is updated. If the device is on the network but not in the list, check its Ethernet cable." },

            { "web.loading", "Opening {0} …" },
            { "web.failed.title", "The page could not be opened" },
            { "web.failed.text", "{0} did not answer ({1}). The device may be restarting; try again in a few seconds." },
            { "web.retry", "Try again" },
            { "web.login", "Log in" },
            { "web.nologin.title", "Not logged in" },
            { "web.nologin.text", "The web interface at {0} opens after a login with the device's user name and password." },
            { "login.title", "Log in to the device" },
            { "login.text", "The web interface at {0} asks for a user name and password." },
            { "login.user", "User name" },
            { "login.password", "Password" },
            { "login.ok", "Log in" },
            { "login.wrong", "The user name or the password is not right." },
            { "login.hint", "The user is fadmin. A new device has the initial password from its manual and asks for a new one at the first login. LanviLia does not store the password." },
            { "web.noruntime.title", "The built-in browser is missing on this computer" },
            { "web.noruntime.text", "LanviLia shows the web interface with Microsoft Edge WebView2, a part of Windows 11 and of current Windows 10. It was not found here. You can open the device in your browser instead, or install “WebView2 Runtime” from Microsoft." },

            { "ip.title", "Change IP address" },
            { "ip.for", "{0}   ·   now at {1}" },
            { "ip.dhcp", "Get the address automatically (DHCP)" },
            { "ip.address", "IP address" },
            { "ip.mask", "Subnet mask" },
            { "ip.gateway", "Gateway" },
            { "ip.dns", "DNS server" },
            { "ip.password", "Device password" },
            { "ip.password.hint", "The password of the device's web interface (user fadmin)." },
            { "ip.password.default", "The device still has its initial password: none is asked." },
            { "ip.suggest", "Suggest a free address" },
            { "ip.suggesting", "Looking for a free address in {0} …" },
            { "ip.suggested", "{0} does not answer: free." },
            { "ip.nosuggest", "No free address found near {0}. Type one." },
            { "ip.apply", "Change" },
            { "ip.cancel", "Cancel" },
            { "ip.checking", "Checking whether {0} is in use …" },
            { "ip.sending", "Sending to the device; it checks the address on its side too …" },
            { "ip.waiting", "Waiting for the device at its new address …" },
            { "ip.err.format", "“{0}” is not an IP address (four numbers, 0–255, with dots)." },
            { "ip.err.mask", "This is not a subnet mask. A usual one is 255.255.255.0." },
            { "ip.err.address", "This address cannot be given to a device." },
            { "ip.err.network", "This is the address of the block itself, not of a device in it." },
            { "ip.err.broadcast", "This is the broadcast address of the block, not of a device in it." },
            { "ip.err.gwoutside", "The gateway must be in the same block as the address (or left 0.0.0.0)." },
            { "ip.err.gwsame", "The gateway cannot be the device's own address." },
            { "ip.err.nopassword", "Type the device's password." },
            { "ip.inuse", "{0} is in use on the network (answered by {1}). Choose another address." },
            { "ip.inuse.ping", "{0} is in use on the network (it answers a ping). Choose another address." },
            { "ip.inuse.self", "{0} is this computer's own address. Choose another one." },
            { "ip.inuse.midalin", "{0} belongs to another Midalin ({1}). Choose another address." },
            { "ip.inuse.device", "The device found {0} in use on its network and did not take it. Choose another address." },
            { "ip.notcheckable", "{0} is not in an IP block of this computer.\n\nThis computer cannot check whether the address is free (the device will check on its side), and the device will still not be reachable from here.\n\nContinue?" },
            { "ip.res.auth", "The device refused the password." },
            { "ip.res.bad", "The device refused these values." },
            { "ip.res.closed", "The device does not take a new address now. On Midalin ETH-HID press RESET twice first (setup window)." },
            { "ip.res.busy", "The device is busy with another request. Try again in a few seconds." },
            { "ip.res.noanswer", "The device did not answer. Check the cable and try again." },
            { "ip.res.unconfirmed", "The device accepted the address but has not been seen at it yet. It will appear in the list when it is back." },
            { "ip.done", "{0} is now at {1}." },
            { "ip.done.dhcp", "{0} now gets its address from DHCP." },

            { "hid.settings", "Settings" },
            { "hid.reading", "Reading the device …" },
            { "hid.save", "Save" },
            { "hid.saving", "Saving …" },
            { "hid.saved", "Saved. The device uses the new settings now." },
            { "hid.defaults", "Factory settings" },
            { "hid.defaults.shown", "These are the factory settings. They are stored when you press Save." },
            { "hid.reload", "Read again" },
            { "hid.unsaved", "Changed, not saved yet." },
            { "hid.error", "The device did not answer: {0}" },
            { "hid.refused", "The device did not take this setting: {0}. Nothing was saved." },
            { "hid.hdr.hint", "What the reader puts in front of every read, e.g. <STX>. Empty: nothing." },
            { "hid.trm.hint", "What the reader puts after every read, e.g. <CR><LF>. Empty: a read ends when the reader falls silent." },
            { "hid.ign.hint", "What the reader sends when it cannot read a barcode (the “No Read” message on Datalogic), e.g. <CAN> or NOREAD. Such a read is not typed. Separate several with commas; not case-sensitive." },
            { "hid.text.long", "{0}: at most {1} characters." },
            { "hid.text.ascii", "{0}: only English letters, digits and signs can be typed here. Pick any other character from the table at the right of the field (it is written as <$HH>)." },
            { "hid.text.bytes", "{0}: at most {1} characters (a special character such as <CR> counts as one)." },
            { "hid.text.hdrintrm", "{0} cannot occur inside {1}: the device could not tell where a read ends." },
            { "hid.text.list", "{0}: the list is not valid." },
            { "tok.title", "Special character table" },
            { "tok.close", "Close" },
            { "tok.text", "Click a character: it is written into the field at the caret. The blue ones are special characters and are written by name (e.g. <STX>). You can add as many as you need, one after another." },
            { "tok.button", "Insert a special character" },

            { "hid.layouttest", "Keyboard layout test" },
            { "hid.layouttest.text", "The device types three lines into the box below, each for another keyboard layout. The line that comes out right is this computer's layout, and it is selected above." },
            { "hid.layouttest.start", "Start the test" },
            { "hid.layouttest.running", "The device is typing: do not touch the keyboard …" },
            { "hid.layouttest.found", "This computer's layout is {0}. It is selected above; press Save to keep it." },
            { "hid.layouttest.same", "This computer's layout is {0}: the device is already set to it." },
            { "hid.layouttest.none", "None of the three lines came out right. This computer uses a layout the device does not have (it has US, Turkish Q and Turkish F)." },

            { "hid.fw", "Firmware" },
            { "hid.fw.current", "Installed: {0}" },
            { "hid.fw.update", "Update firmware…" },
            { "hid.fw.filter", "Midalin firmware (*.fidrafw)|*.fidrafw|All files (*.*)|*.*" },
            { "hid.fw.bad", "This is not a usable Midalin firmware file: {0}" },
            { "hid.fw.wrongproduct", "This file is for {0}; the device is {1}." },
            { "hid.fw.confirm", "Install firmware {0} on {1}?\n\nInstalled now: {2}. The device restarts when it is done. Do not unplug it meanwhile." },
            { "hid.fw.sending", "Sending the firmware: {0} %" },
            { "hid.fw.checking", "The device is checking the signature …" },
            { "hid.fw.done", "Firmware {0} is installed. The device is restarting." },
            { "hid.fw.err.sig", "The device refused the file: it is not signed by the manufacturer for this product." },
            { "hid.fw.err.space", "The device has no room for this firmware." },
            { "hid.fw.err.write", "The device could not write the firmware. The running firmware is unchanged." },
            { "hid.fw.err.other", "The update stopped: {0}. The running firmware is unchanged." },

            { "set.BAUD", "Serial speed (baud)" },
            { "set.FMT", "Data format" },
            { "set.FLOW", "Flow control" },
            { "set.TERM", "End of a read" },
            { "set.SUFFIX", "Key after each read" },
            { "set.LAYOUT", "Keyboard layout of the computer" },
            { "set.ENC", "Character encoding of the reader" },
            { "set.SPEED", "Typing speed" },
            { "set.HDR", "Header" },
            { "set.TRM", "Terminator" },
            { "set.IGN", "Reads to ignore" },

            { "val.FLOW.NONE", "None" },
            { "val.FLOW.RTSCTS", "RTS/CTS" },
            { "val.TERM.CR", "CR" },
            { "val.TERM.LF", "LF" },
            { "val.TERM.CRLF", "CR + LF" },
            { "val.TERM.STXETX", "STX … ETX" },
            { "val.TERM.GAP", "Silence (no end character)" },
            { "val.TERM.CUSTOM", "Custom (header and terminator)" },
            { "val.SUFFIX.ENTER", "Enter" },
            { "val.SUFFIX.TAB", "Tab" },
            { "val.SUFFIX.NONE", "None" },
            { "val.LAYOUT.US", "English (US)" },
            { "val.LAYOUT.TRQ", "Turkish Q" },
            { "val.LAYOUT.TRF", "Turkish F" },
            { "val.ENC.AUTO", "Automatic" },
            { "val.ENC.UTF8", "UTF-8" },
            { "val.ENC.CP1254", "Windows-1254 (Turkish)" },
            { "val.ENC.CP857", "DOS 857 (Turkish)" },
            { "val.SPEED.NORMAL", "Normal" },
            { "val.SPEED.REMOTE", "Slow (remote desktop)" },

            // Device states, as the ETH-HID sends them.
            { "st.ready", "ready" },
            { "st.starting", "starting" },
            { "st.storage error", "storage error" },
            { "st.queue full", "queue full" },
            { "st.recovery mode", "recovery mode" },
            { "st.no network", "no network" },
            { "st.SQL not set up", "SQL not set up" },
            { "st.SQL not connected", "SQL not connected" },
            { "st.sending queued reads", "sending queued reads" },
            { "st.setup window", "setup window open" },
            { "st.service port", "service port" },
            { "st.no channel open", "no channel open" },
            { "st.waiting for the PC", "waiting for the computer" },
            { "st.setup mode", "setup mode" }
        };

        /// <summary>
        /// Turkish table, read when Language is "tr". Any key it lacks comes back from T as "[key]"
        /// and is never taken from En. Each placeholder number must stand for the same argument as
        /// in the English entry, because callers pass one argument list whatever the language. In
        /// hid.fw.filter, the parts between the | separators alternate between descriptions and
        /// patterns; only the descriptions are translated, and the *.fidrafw and *.* patterns stay
        /// the same as in English.
        /// </summary>
        static readonly Dictionary<string, string> Tr = new Dictionary<string, string>
        {
            { "app.title", "LanviLia" },
            { "list.scan", "Tara" },
            { "list.scanning", "Taranıyor…" },
            { "list.count", "{0} cihaz" },
            { "list.none", "Henüz Midalin bulunamadı.\n\nCihazı ağa ya da bu bilgisayarın USB girişine takın. Liste kendiliğinden dolar." },
            { "list.usb", "USB" },
            { "list.otherblock", "başka IP bloğu" },
            { "list.dhcp", "DHCP" },
            { "list.noaddress", "adresi yok" },
            { "list.nosn", "seri numarası yok" },

            { "menu.open", "Aç" },
            { "menu.ip", "IP adresini değiştir…" },
            { "menu.browser", "Tarayıcıda aç" },
            { "menu.firmware", "Firmware güncelle…" },
            { "menu.copyip", "IP adresini kopyala" },
            { "menu.copysn", "Seri numarasını kopyala" },
            { "menu.language", "Dil" },
            { "menu.about", "Hakkında" },
            { "about.text", "LanviLia {0}\n\nAğdaki ve USB'deki Midalin cihazlarını bulur, IP adreslerini ayarlar, web arayüzlerini açar ve USB modellerinin ayarlarını yapar.\n\nÖrnek Yazılım\nwww.devicemaker.example" },

            { "welcome.text", "Bu bilgisayarın gördüğü cihazlar solda listelenir.\n\n•  Bir cihazı burada açmak için çift tıklayın. Aynı anda birkaç cihaz açık olabilir.\n•  Soluk görünen cihaz ağda ama başka bir IP bloğunda: “IP adresini değiştir” ile ona kendi bloğunuzdan bir adres verin.\n•  USB modellerinin (RS232-HID, USB-HID) ayarları burada görünür." },

            { "dev.firmware", "Firmware" },
            { "dev.changeip", "IP adresini değiştir…" },
            { "dev.openbrowser", "Tarayıcıda aç" },
            { "dev.reload", "Yenile" },
            { "dev.gone", "Bu cihaz artık görünmüyor. Kablosunu ve beslemesini kontrol edin; cihaz dönünce sayfa da döner." },
            { "dev.otherblock.title", "Bu cihaz başka bir IP bloğunda" },
            { "dev.otherblock.text", "Cihaz {0} adresinde, bu bilgisayar {1} adresinde. Birbirlerini görüyorlar ama konuşamıyorlar; bu yüzden web arayüzü henüz açılamıyor.\n\nCihaza bu bilgisayarın bloğundan bir adres verin. Bilgisayarın adresini değiştirmeniz gerekmez." },
            { "dev.noaddress.text", "Cihazın henüz adresi yok: DHCP'ye ayarlı ve hiçbir DHCP sunucusu yanıt vermedi. Ona sabit bir adres verin." },
            { "dev.closed.title", "Bu cihazın web arayüzü kapalı" },
            { "dev.closed.text", "Midalin ETH-HID çalışırken web arayüzünü kapalı tutar. Açmak için RESET düğmesine 4 saniye içinde iki kez basın: kurulum penceresi 15 dakika açık kalır (ışık camgöbeği yanıp söner) ve bu sayfa kendiliğinden açılır.\n\nIP adresi de yalnız kurulum penceresi açıkken değiştirilebilir." },
            { "dev.usbconsole.title", "Bu cihaz ağ üzerinden ayarlanır" },
            { "dev.usbconsole.text", "Cihaz şu an USB-C girişinden bağlı. Bu giriş servis içindir: yalnız cihazın kim olduğunu söyler, buradan ayar yapılamaz. Cihazı şöyle bağlayın:" },
            { "dev.usbconsole.step1", "USB-C kablosunu çıkarın" },
            { "dev.usbconsole.step2", "12 V güç adaptörünü takın" },
            { "dev.usbconsole.step3", "Ağ kablosunu takın" },
            { "dev.usbconsole.after", "Cihaz birkaç saniye içinde listede adresiyle birlikte görünür ve sayfası burada açılır." },
            { "dev.usbconsole.notseen", "Görünmezse ağ kablosunun iki ucunu ve bilgisayarla cihazın aynı ağda olduğunu kontrol edin." },
            { "dev.usbconsole.hid", "Cihaz servis portunda, klavye olarak çalışmıyor. Kullanmak için kablosunu çıkarıp yeniden takın." },
            { "dev.oldfw.title", "Bu firmware'de ayar kanalı yok" },
            { "dev.oldfw.text", "Cihaz klavye olarak çalışıyor, ama firmware'i LanviLia'ın konuştuğu sürümden eski. Ayarları ayar barkodlarıyla yapılır. Firmware güncellemesi için üreticiye başvurun." },
            { "dev.oldfw.eth", "Cihaz bu bilgisayara klavye olarak bağlı, ama firmware'i LanviLia'ın konuştuğu sürümden eski: ağ taramasına yanıt vermez ve USB'den güncellenemez.\n\nAyarları web arayüzünden yapılır: RESET düğmesine 4 saniye içinde iki kez basın ve cihazın adresini tarayıcıda açın (fabrika adresi 192.168.3.100). Firmware güncellemesi için üreticiye başvurun." },
            { "hid.nosettings", "Bu modelin ayarları web arayüzünden yapılır. USB'den yalnız firmware'i güncellenir. Cihaz ağa bağlı olduğu hâlde listede ağ adresiyle görünmüyorsa Ethernet kablosunu kontrol edin." },

            { "web.loading", "{0} açılıyor …" },
            { "web.failed.title", "Sayfa açılamadı" },
            { "web.failed.text", "{0} yanıt vermedi ({1}). Cihaz yeniden başlıyor olabilir; birkaç saniye sonra yeniden deneyin." },
            { "web.retry", "Yeniden dene" },
            { "web.login", "Giriş yap" },
            { "web.nologin.title", "Giriş yapılmadı" },
            { "web.nologin.text", "{0} adresindeki web arayüzü, cihazın kullanıcı adı ve parolasıyla girişten sonra açılır." },
            { "login.title", "Cihaza giriş" },
            { "login.text", "{0} adresindeki web arayüzü kullanıcı adı ve parola istiyor." },
            { "login.user", "Kullanıcı adı" },
            { "login.password", "Parola" },
            { "login.ok", "Giriş" },
            { "login.wrong", "Kullanıcı adı ya da parola doğru değil." },
            { "login.hint", "Kullanıcı fadmin. Yeni cihazın ilk parolası kılavuzundadır ve ilk girişte yeni parola ister. LanviLia parolayı saklamaz." },
            { "web.noruntime.title", "Bu bilgisayarda gömülü tarayıcı yok" },
            { "web.noruntime.text", "LanviLia web arayüzünü Microsoft Edge WebView2 ile gösterir; Windows 11'in ve güncel Windows 10'un parçasıdır. Bu bilgisayarda bulunamadı. Cihazı kendi tarayıcınızda açabilir ya da Microsoft'tan “WebView2 Runtime” kurabilirsiniz." },

            { "ip.title", "IP adresini değiştir" },
            { "ip.for", "{0}   ·   şu an {1}" },
            { "ip.dhcp", "Adresi otomatik al (DHCP)" },
            { "ip.address", "IP adresi" },
            { "ip.mask", "Alt ağ maskesi" },
            { "ip.gateway", "Ağ geçidi" },
            { "ip.dns", "DNS sunucusu" },
            { "ip.password", "Cihaz parolası" },
            { "ip.password.hint", "Cihazın web arayüzünün parolası (kullanıcı fadmin)." },
            { "ip.password.default", "Cihaz hâlâ ilk parolasında: parola sorulmaz." },
            { "ip.suggest", "Boş adres öner" },
            { "ip.suggesting", "{0} bloğunda boş adres aranıyor …" },
            { "ip.suggested", "{0} yanıt vermiyor: boş." },
            { "ip.nosuggest", "{0} yakınında boş adres bulunamadı. Bir adres yazın." },
            { "ip.apply", "Değiştir" },
            { "ip.cancel", "Vazgeç" },
            { "ip.checking", "{0} kullanılıyor mu, bakılıyor …" },
            { "ip.sending", "Cihaza gönderiliyor; cihaz adresi kendi tarafında da denetler …" },
            { "ip.waiting", "Cihazın yeni adresinde görünmesi bekleniyor …" },
            { "ip.err.format", "“{0}” bir IP adresi değil (noktalarla ayrılmış dört sayı, 0–255)." },
            { "ip.err.mask", "Bu bir alt ağ maskesi değil. Yaygın olanı 255.255.255.0." },
            { "ip.err.address", "Bu adres bir cihaza verilemez." },
            { "ip.err.network", "Bu, bloğun kendi adresi; içindeki bir cihazın adresi olamaz." },
            { "ip.err.broadcast", "Bu, bloğun yayın adresi; içindeki bir cihazın adresi olamaz." },
            { "ip.err.gwoutside", "Ağ geçidi adresle aynı blokta olmalı (ya da 0.0.0.0 bırakılmalı)." },
            { "ip.err.gwsame", "Ağ geçidi cihazın kendi adresi olamaz." },
            { "ip.err.nopassword", "Cihazın parolasını yazın." },
            { "ip.inuse", "{0} ağda kullanılıyor (yanıt veren: {1}). Başka bir adres seçin." },
            { "ip.inuse.ping", "{0} ağda kullanılıyor (ping'e yanıt veriyor). Başka bir adres seçin." },
            { "ip.inuse.self", "{0} bu bilgisayarın kendi adresi. Başka bir adres seçin." },
            { "ip.inuse.midalin", "{0} başka bir Midalin'nın adresi ({1}). Başka bir adres seçin." },
            { "ip.inuse.device", "Cihaz {0} adresini kendi ağında kullanımda buldu ve almadı. Başka bir adres seçin." },
            { "ip.notcheckable", "{0} bu bilgisayarın IP bloklarından birinde değil.\n\nBu bilgisayar adresin boş olup olmadığını denetleyemez (cihaz kendi tarafında denetler), ve cihaz buradan yine erişilemez kalır.\n\nDevam edilsin mi?" },
            { "ip.res.auth", "Cihaz parolayı kabul etmedi." },
            { "ip.res.bad", "Cihaz bu değerleri kabul etmedi." },
            { "ip.res.closed", "Cihaz şu an yeni adres almıyor. Midalin ETH-HID'de önce RESET'e iki kez basın (kurulum penceresi)." },
            { "ip.res.busy", "Cihaz başka bir istekle meşgul. Birkaç saniye sonra yeniden deneyin." },
            { "ip.res.noanswer", "Cihaz yanıt vermedi. Kabloyu kontrol edip yeniden deneyin." },
            { "ip.res.unconfirmed", "Cihaz adresi kabul etti ama henüz o adreste görülmedi. Döndüğünde listede görünecek." },
            { "ip.done", "{0} artık {1} adresinde." },
            { "ip.done.dhcp", "{0} artık adresini DHCP'den alıyor." },

            { "hid.settings", "Ayarlar" },
            { "hid.reading", "Cihaz okunuyor …" },
            { "hid.save", "Kaydet" },
            { "hid.saving", "Kaydediliyor …" },
            { "hid.saved", "Kaydedildi. Cihaz yeni ayarları kullanıyor." },
            { "hid.defaults", "Fabrika ayarları" },
            { "hid.defaults.shown", "Bunlar fabrika ayarları. Kaydet'e basınca cihaza yazılır." },
            { "hid.reload", "Yeniden oku" },
            { "hid.unsaved", "Değişti, henüz kaydedilmedi." },
            { "hid.error", "Cihaz yanıt vermedi: {0}" },
            { "hid.refused", "Cihaz bu ayarı kabul etmedi: {0}. Hiçbir şey kaydedilmedi." },
            { "hid.hdr.hint", "Okuyucunun her okumanın başına koyduğu karakterler, ör. <STX>. Boş: yok." },
            { "hid.trm.hint", "Okuyucunun her okumanın sonuna koyduğu karakterler, ör. <CR><LF>. Boş: okuma, okuyucu susunca biter." },
            { "hid.ign.hint", "Okuyucunun barkodu okuyamadığında gönderdiği veri (Datalogic'te “No Read” mesajı), ör. <CAN> ya da NOREAD. Böyle bir okuma yazılmaz. Birden fazlaysa virgülle ayırın; büyük/küçük harf ayrımı yapılmaz." },
            { "hid.text.long", "{0}: en fazla {1} karakter olabilir." },
            { "hid.text.ascii", "{0}: buraya yalnız İngilizce harf, rakam ve işaret yazılabilir. Başka bir karakteri alanın sağındaki tablodan seçin (<$HH> diye yazılır)." },
            { "hid.text.bytes", "{0}: en fazla {1} karakter olabilir (<CR> gibi bir özel karakter tek karakter sayılır)." },
            { "hid.text.hdrintrm", "{0}, {1} içinde geçemez: cihaz okumanın nerede bittiğini ayırt edemez." },
            { "hid.text.list", "{0}: liste geçerli değil." },
            { "tok.title", "Özel karakter tablosu" },
            { "tok.close", "Kapat" },
            { "tok.text", "Bir karaktere tıklayın: alanda imlecin olduğu yere yazılır. Mavi olanlar özel karakterdir ve alana adıyla yazılır (ör. <STX>). Art arda istediğiniz kadar karakter ekleyebilirsiniz." },
            { "tok.button", "Özel karakter ekle" },

            { "hid.layouttest", "Klavye düzeni testi" },
            { "hid.layouttest.text", "Cihaz aşağıdaki kutuya üç satır yazar; her satır başka bir klavye düzeni içindir. Doğru çıkan satır bu bilgisayarın düzenidir ve yukarıda seçilir." },
            { "hid.layouttest.start", "Testi başlat" },
            { "hid.layouttest.running", "Cihaz yazıyor: klavyeye dokunmayın …" },
            { "hid.layouttest.found", "Bu bilgisayarın düzeni {0}. Yukarıda seçildi; kalıcı olması için Kaydet'e basın." },
            { "hid.layouttest.same", "Bu bilgisayarın düzeni {0}: cihaz zaten buna ayarlı." },
            { "hid.layouttest.none", "Üç satırdan hiçbiri doğru çıkmadı. Bu bilgisayar cihazda olmayan bir düzen kullanıyor (cihazda İngilizce US, Türkçe Q ve Türkçe F var)." },

            { "hid.fw", "Firmware" },
            { "hid.fw.current", "Yüklü sürüm: {0}" },
            { "hid.fw.update", "Firmware güncelle…" },
            { "hid.fw.filter", "Midalin firmware (*.fidrafw)|*.fidrafw|Tüm dosyalar (*.*)|*.*" },
            { "hid.fw.bad", "Bu, kullanılabilir bir Midalin firmware dosyası değil: {0}" },
            { "hid.fw.wrongproduct", "Bu dosya {0} için; cihaz {1}." },
            { "hid.fw.confirm", "{1} cihazına {0} firmware'i yüklensin mi?\n\nŞu an yüklü: {2}. İş bitince cihaz yeniden başlar. Bu sırada kablosunu çıkarmayın." },
            { "hid.fw.sending", "Firmware gönderiliyor: % {0}" },
            { "hid.fw.checking", "Cihaz imzayı denetliyor …" },
            { "hid.fw.done", "{0} firmware'i yüklendi. Cihaz yeniden başlıyor." },
            { "hid.fw.err.sig", "Cihaz dosyayı kabul etmedi: bu ürün için üretici tarafından imzalanmamış." },
            { "hid.fw.err.space", "Cihazda bu firmware için yer yok." },
            { "hid.fw.err.write", "Cihaz firmware'i yazamadı. Çalışan firmware değişmedi." },
            { "hid.fw.err.other", "Güncelleme durdu: {0}. Çalışan firmware değişmedi." },

            { "set.BAUD", "Seri hız (baud)" },
            { "set.FMT", "Veri biçimi" },
            { "set.FLOW", "Akış denetimi" },
            { "set.TERM", "Okumanın sonu" },
            { "set.SUFFIX", "Her okumadan sonra basılan tuş" },
            { "set.LAYOUT", "Bilgisayarın klavye düzeni" },
            { "set.ENC", "Okuyucunun karakter kodlaması" },
            { "set.SPEED", "Yazma hızı" },
            { "set.HDR", "Başlangıç (Header)" },
            { "set.TRM", "Bitiş (Terminator)" },
            { "set.IGN", "Yok sayılacak okumalar" },

            { "val.FLOW.NONE", "Yok" },
            { "val.FLOW.RTSCTS", "RTS/CTS" },
            { "val.TERM.CR", "CR" },
            { "val.TERM.LF", "LF" },
            { "val.TERM.CRLF", "CR + LF" },
            { "val.TERM.STXETX", "STX … ETX" },
            { "val.TERM.GAP", "Sessizlik (bitiş karakteri yok)" },
            { "val.TERM.CUSTOM", "Özel (başlangıç ve bitiş karakterleri)" },
            { "val.SUFFIX.ENTER", "Enter" },
            { "val.SUFFIX.TAB", "Tab" },
            { "val.SUFFIX.NONE", "Yok" },
            { "val.LAYOUT.US", "İngilizce (US)" },
            { "val.LAYOUT.TRQ", "Türkçe Q" },
            { "val.LAYOUT.TRF", "Türkçe F" },
            { "val.ENC.AUTO", "Otomatik" },
            { "val.ENC.UTF8", "UTF-8" },
            { "val.ENC.CP1254", "Windows-1254 (Türkçe)" },
            { "val.ENC.CP857", "DOS 857 (Türkçe)" },
            { "val.SPEED.NORMAL", "Normal" },
            { "val.SPEED.REMOTE", "Yavaş (uzak masaüstü)" },

            { "st.ready", "hazır" },
            { "st.starting", "başlıyor" },
            { "st.storage error", "depolama hatası" },
            { "st.queue full", "kuyruk dolu" },
            { "st.recovery mode", "kurtarma modu" },
            { "st.no network", "ağ yok" },
            { "st.SQL not set up", "SQL ayarlanmadı" },
            { "st.SQL not connected", "SQL bağlı değil" },
            { "st.sending queued reads", "kuyruktaki okumalar gönderiliyor" },
            { "st.setup window", "kurulum penceresi açık" },
            { "st.service port", "servis portu" },
            { "st.no channel open", "açık kanal yok" },
            { "st.waiting for the PC", "bilgisayar bekleniyor" },
            { "st.setup mode", "ayar modu" }
        };
    }
}
