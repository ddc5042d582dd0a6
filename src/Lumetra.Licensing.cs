/*
 * Loads, verifies and activates a signed license bound to this machine's installation code, and
 * shows it in a modal dialog. Initialize reads the license file and checks its signature, product
 * identity, installation code and major version. It then checks an encrypted activation record
 * that stores the last run time, publishes the result as the Current snapshot, and lets the expiry
 * rules lower the status. Activate runs the same checks on pasted text, writes both files and
 * calls Initialize to rebuild Current. The dialog reads Current to fill its fields, and after
 * activation it runs Initialize again and redraws from the new snapshot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    internal static class LumetraLicenseService
    {
        /// <summary>
        /// The folder sits under common application data, so the license file and activation record
        /// are shared by every user account on the PC.
        /// </summary>
        private static readonly string LicensingDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "RalvoDex", "Lumetra", "Licensing");
        private static readonly string LicensePath = Path.Combine(LicensingDirectory, "license.lic");
        private static readonly string ActivationPath = Path.Combine(LicensingDirectory, "activation.dat");
        /// <summary>
        /// Hold the verified payload and activation record from the last Initialize that passed
        /// every check; both are reset to null at the start of each Initialize and stay null when
        /// any check fails.
        /// </summary>
        private static LumetraLicensePayload currentPayload;
        private static LumetraActivationState currentState;

        /// <summary>
        /// Starts as Missing with the installation code filled in, so the dialog can show the code
        /// before any license loads. Initialize replaces the whole object, so a reference taken
        /// earlier keeps the old values.
        /// </summary>
        internal static LumetraLicenseSnapshot Current { get; private set; } = new LumetraLicenseSnapshot
        {
            Status = LumetraLicenseStatus.Missing,
            InstallationCode = TryCreateInstallationCode()
        };

        /// <summary>
        /// Valid, GracePeriod and Expired all return false here, so an expired license does not
        /// demand reactivation.
        /// </summary>
        internal static bool IsActivationRequired => Current.Status == LumetraLicenseStatus.Missing ||
            Current.Status == LumetraLicenseStatus.InvalidSignature ||
            Current.Status == LumetraLicenseStatus.WrongProduct ||
            Current.Status == LumetraLicenseStatus.WrongMachine ||
            Current.Status == LumetraLicenseStatus.UnsupportedVersion ||
            Current.Status == LumetraLicenseStatus.TamperedState;

        internal static void Initialize()
        {
            var installationCode = TryCreateInstallationCode();
            // Each run starts from a fresh Missing snapshot. Every early return below only sets
            // Status and Message on it, so the first failing check decides the status.
            Current = new LumetraLicenseSnapshot { Status = LumetraLicenseStatus.Missing, InstallationCode = installationCode };
            currentPayload = null;
            currentState = null;

            // Without a license file the status stays Missing and no message is set.
            if (!File.Exists(LicensePath)) return;
            string signed;
            try { signed = File.ReadAllText(LicensePath, Encoding.UTF8); }
            catch { Current.Status = LumetraLicenseStatus.InvalidSignature; Current.Message = "라이선스 파일을 읽을 수 없습니다."; return; }
            if (!LumetraLicenseCodec.TryDecodeAndVerify(signed, out var payload, out var error))
            {
                Current.Status = LumetraLicenseStatus.InvalidSignature; Current.Message = error; return;
            }
            // Format, product id and product GUID must all match exactly before the machine and
            // version checks run.
            if (payload.Format != "LMT-LIC-01" || payload.ProductId != "VeldaFen" || payload.ProductGuid != "deef2161-c48b-4ff0-9663-349cfac1da25")
            { Current.Status = LumetraLicenseStatus.WrongProduct; Current.Message = "다른 제품용 라이선스입니다."; return; }
            // Ordinal comparison, so the code in the payload must equal the code computed on this
            // machine character for character, including case.
            if (!string.Equals(payload.InstallationCode, installationCode, StringComparison.Ordinal))
            { Current.Status = LumetraLicenseStatus.WrongMachine; Current.Message = "이 PC에 발급된 라이선스가 아닙니다."; return; }
            var major = GetCurrentMajorVersion();
            if (!LumetraLicenseCodec.IsMajorVersionAllowed(payload, major))
            { Current.Status = LumetraLicenseStatus.UnsupportedVersion; Current.Message = "현재 프로그램 버전에서 사용할 수 없는 라이선스입니다."; return; }
            // The record must decrypt, pass its own checks and name the same license and
            // installation code. A license file present without a matching record ends here as
            // TamperedState.
            if (!TryLoadActivationState(out var state) || state.LicenseId != payload.LicenseId || state.InstallationCode != installationCode)
            { Current.Status = LumetraLicenseStatus.TamperedState; Current.Message = "활성화 상태를 확인할 수 없습니다. 제품 라이선스에서 다시 활성화해 주세요."; return; }
            var now = DateTime.UtcNow;
            DateTime previous;
            try { previous = ParseUtc(state.LastRunAtUtc); }
            catch { Current.Status = LumetraLicenseStatus.TamperedState; Current.Message = "활성화 상태의 실행 시각을 확인할 수 없습니다."; return; }
            // Clock-rollback check with 24 hours of tolerance. If the last run was recorded at
            // hour 100, a clock reading hour 77 fails. Hour 90 passes but is not saved, because
            // the next branch only moves the stored time forward.
            if (now < previous.AddHours(-24))
            { Current.Status = LumetraLicenseStatus.TamperedState; Current.Message = "PC 시간이 이전 실행 시각보다 크게 과거로 설정되어 있습니다. 시간을 정상화한 뒤 다시 실행해 주세요."; return; }
            if (now > previous)
            {
                state.LastRunAtUtc = now.ToString("o");
                // The result of the save is ignored; the license still loads and the stored time
                // keeps its old value.
                TrySaveActivationState(state);
            }
            currentPayload = payload;
            currentState = state;
            // Snapshot always starts at Valid. EvaluateExpiry may then lower it to GracePeriod or
            // Expired, or to InvalidSignature for an unreadable renewal date.
            Current = Snapshot(payload, installationCode);
            EvaluateExpiry(now, payload, state);
        }

        internal static bool Activate(string signedLicense, out string error)
        {
            error = null;
            // TryDecodeAndVerify fills error on failure, and it is passed back unchanged.
            if (!LumetraLicenseCodec.TryDecodeAndVerify(signedLicense, out var payload, out error)) return false;
            // These checks mirror Initialize but also refuse an unknown license type, all before
            // anything is written to disk.
            var code = TryCreateInstallationCode();
            if (payload.Format != "LMT-LIC-01" || payload.ProductId != "VeldaFen" || payload.ProductGuid != "deef2161-c48b-4ff0-9663-349cfac1da25")
            { error = "Lumetra 제품용 라이선스가 아닙니다."; return false; }
            if (!string.Equals(payload.InstallationCode, code, StringComparison.Ordinal))
            { error = "이 설치 코드에 발급된 라이선스가 아닙니다."; return false; }
            if (!LumetraLicenseCodec.IsMajorVersionAllowed(payload, GetCurrentMajorVersion()))
            { error = "현재 Lumetra 메이저 버전에서 사용할 수 없습니다."; return false; }
            if (payload.LicenseType != "Trial" && payload.LicenseType != "Commercial" && payload.LicenseType != "PartnerEvaluation")
            { error = "알 수 없는 라이선스 유형입니다."; return false; }
            try
            {
                Directory.CreateDirectory(LicensingDirectory);
                // The license text is stored trimmed, and it is written before the activation
                // record.
                WriteTextAtomically(LicensePath, signedLicense.Trim());
                // Every activation writes a new record. Only Trial stores a first-activation time,
                // from which EvaluateExpiry counts 30 days. Both times use the UTC round-trip
                // format that ParseUtc reads back.
                var state = new LumetraActivationState
                {
                    SchemaVersion = 1,
                    LicenseId = payload.LicenseId,
                    InstallationCode = code,
                    FirstActivatedAtUtc = payload.LicenseType == "Trial" ? DateTime.UtcNow.ToString("o") : null,
                    LastRunAtUtc = DateTime.UtcNow.ToString("o")
                };
                if (!TrySaveActivationState(state)) { error = "활성화 상태를 저장하지 못했습니다."; return false; }
                // Initialize re-reads both files from disk, so the return value reflects what was
                // actually stored. GracePeriod and Expired still count as success.
                Initialize();
                return Current.Status == LumetraLicenseStatus.Valid || Current.Status == LumetraLicenseStatus.GracePeriod || Current.Status == LumetraLicenseStatus.Expired;
            }
            catch (Exception ex) { error = "라이선스를 저장하지 못했습니다. " + ex.Message; return false; }
        }

        internal static string StatusText(LumetraLicenseSnapshot snapshot)
        {
            // Any status not listed, InvalidSignature among them, falls through to the generic
            // verification-failure text.
            if (snapshot == null) return "라이선스 상태를 확인할 수 없습니다.";
            switch (snapshot.Status)
            {
                case LumetraLicenseStatus.Valid: return "정상 사용 중";
                case LumetraLicenseStatus.GracePeriod: return "갱신 유예 기간";
                case LumetraLicenseStatus.Expired: return "제한 모드";
                case LumetraLicenseStatus.Missing: return "활성화 필요";
                case LumetraLicenseStatus.WrongMachine: return "다른 PC용 라이선스";
                case LumetraLicenseStatus.UnsupportedVersion: return "지원하지 않는 버전";
                case LumetraLicenseStatus.TamperedState: return "시간 또는 활성화 상태 확인 필요";
                case LumetraLicenseStatus.WrongProduct: return "제품 불일치";
                default: return "라이선스 검증 실패";
            }
        }

        /// <summary>
        /// Builds a Valid snapshot from the payload. A LicenseType that does not parse as an enum
        /// name leaves Type null, and the dialog then hides the version list. An unparseable
        /// ExpiresAtUtc leaves ExpiresAtUtc null.
        /// </summary>
        private static LumetraLicenseSnapshot Snapshot(LumetraLicensePayload payload, string code)
        {
            DateTime expiry;
            return new LumetraLicenseSnapshot
            {
                Status = LumetraLicenseStatus.Valid,
                Type = Enum.TryParse(payload.LicenseType, out LumetraLicenseType type) ? (LumetraLicenseType?)type : null,
                LicenseId = payload.LicenseId,
                LicenseeName = payload.LicenseeName,
                SupplierName = payload.SupplierName,
                AllowedMajorVersion = payload.AllowedMajorVersion,
                AllowedMajorVersionsText = string.Join(", ", (payload.AllowedMajorVersions ?? new List<int> { payload.AllowedMajorVersion }).Distinct().OrderBy(version => version).Select(version => version + ".x")),
                IssuedForVersion = payload.IssuedForVersion,
                ExpiresAtUtc = DateTime.TryParse(payload.ExpiresAtUtc, null, DateTimeStyles.RoundtripKind, out expiry) ? (DateTime?)expiry.ToUniversalTime() : null,
                InstallationCode = code
            };
        }

        /// <summary>
        /// Types other than Trial and Commercial fall through and keep the Valid status and any
        /// expiry that Snapshot parsed.
        /// </summary>
        private static void EvaluateExpiry(DateTime now, LumetraLicensePayload payload, LumetraActivationState state)
        {
            if (payload.LicenseType == "Trial")
            {
                var started = ParseUtc(state.FirstActivatedAtUtc);
                Current.ExpiresAtUtc = started.AddDays(30);
                // Trial has no grace period. Activated at day 0, it shows day 30 as its expiry and
                // is Expired from that instant, since the comparison is >=.
                if (now >= started.AddDays(30)) Current.Status = LumetraLicenseStatus.Expired;
            }
            else if (payload.LicenseType == "Commercial")
            {
                // The renewal date is parsed again here, so a Commercial license with an
                // unreadable date fails instead of running without an end.
                if (!DateTime.TryParse(payload.ExpiresAtUtc, null, DateTimeStyles.RoundtripKind, out var expiry))
                { Current.Status = LumetraLicenseStatus.InvalidSignature; Current.Message = "라이선스의 갱신 날짜가 올바르지 않습니다."; return; }
                expiry = expiry.ToUniversalTime();
                Current.ExpiresAtUtc = expiry;
                // For an expiry at day 365, day 370 gives GracePeriod and day 395 gives Expired,
                // because the 30 days of grace end at day 395.
                if (now >= expiry.AddDays(30)) Current.Status = LumetraLicenseStatus.Expired;
                else if (now >= expiry) Current.Status = LumetraLicenseStatus.GracePeriod;
            }
        }

        /// <summary>
        /// Returns false for any failure: a missing file, data that DPAPI cannot decrypt, malformed
        /// JSON, a schema version other than 1, or a blank last-run time.
        /// </summary>
        private static bool TryLoadActivationState(out LumetraActivationState state)
        {
            state = null;
            try
            {
                var protectedBytes = File.ReadAllBytes(ActivationPath);
                // LocalMachine scope means any account on this PC can decrypt the record, but a
                // copy moved to another machine cannot be decrypted.
                var plain = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.LocalMachine);
                using (var stream = new MemoryStream(plain))
                    state = (LumetraActivationState)new DataContractJsonSerializer(typeof(LumetraActivationState)).ReadObject(stream);
                return state != null && state.SchemaVersion == 1 &&
                    !string.IsNullOrWhiteSpace(state.LastRunAtUtc);
            }
            catch { return false; }
        }

        /// <summary>
        /// Serializes to JSON, encrypts with machine-scope DPAPI and replaces the file through the
        /// temp-file path. Any exception becomes false.
        /// </summary>
        private static bool TrySaveActivationState(LumetraActivationState state)
        {
            try
            {
                Directory.CreateDirectory(LicensingDirectory);
                byte[] plain;
                using (var stream = new MemoryStream())
                {
                    new DataContractJsonSerializer(typeof(LumetraActivationState)).WriteObject(stream, state);
                    plain = stream.ToArray();
                }
                WriteBytesAtomically(ActivationPath, ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine));
                return true;
            }
            catch { return false; }
        }

        private static void WriteTextAtomically(string path, string value)
        {
            WriteBytesAtomically(path, new UTF8Encoding(false).GetBytes(value));
        }

        /// <summary>
        /// The full content goes to a sibling .tmp file first. The target is then swapped in whole,
        /// so a failed write leaves the previous file intact.
        /// </summary>
        private static void WriteBytesAtomically(string path, byte[] bytes)
        {
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, bytes);
            // File.Move throws when the destination exists and File.Replace needs one to exist,
            // hence the branch. The null argument means no backup copy is kept.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }

        /// <summary>
        /// RoundtripKind keeps the Z of values written with "o", so they come back as UTC. A value
        /// with no offset is unspecified, and ToUniversalTime treats it as local time.
        /// </summary>
        private static DateTime ParseUtc(string value)
        {
            if (!DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out var date))
                throw new InvalidDataException("활성화 시각 형식이 올바르지 않습니다.");
            return date.ToUniversalTime();
        }

        private static int GetCurrentMajorVersion()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var fileVersion = assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false)
                .OfType<AssemblyFileVersionAttribute>().FirstOrDefault()?.Version;
            return Version.TryParse(fileVersion, out var version) ? version.Major : assembly.GetName().Version?.Major ?? 2;
        }

        private static string TryCreateInstallationCode()
        {
            // Failure yields an empty string, so the dialog shows an empty code and the copy
            // button does nothing.
            try { return LumetraInstallationCode.Create(); }
            catch { return string.Empty; }
        }
    }

    /// <summary>
    /// Modal dialog that shows the installation code, takes license text by paste or from a .lic
    /// file, activates it through LumetraLicenseService, and lists the current license details.
    /// </summary>
    internal sealed class LumetraProductLicenseDialog : Form
    {
        private readonly TextBox installationCode;
        private readonly TextBox licenseText;
        private readonly Label statusLabel;
        private readonly Label resultLabel;
        private readonly Panel licenseDetails;
        private readonly Label licenseNoticeLabel;
        internal LumetraProductLicenseDialog()
        {
            Text = "제품 라이선스";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(680, 610);
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = LumetraTheme.AppBackground;
            ForeColor = LumetraTheme.Text;
            Font = LumetraTypography.Body;

            var header = new Panel { Location = Point.Empty, Size = new Size(ClientSize.Width, 76), BackColor = LumetraTheme.Toolbar, Padding = new Padding(22, 13, 22, 8) };
            header.Controls.Add(new Label { Text = "VeldaFen 제품 라이선스", Font = LumetraTypography.BrandTitle, ForeColor = LumetraTheme.Text, Location = new Point(0, 0), AutoSize = true });
            // This label reads Current at construction time; UpdateActivationStatus rewrites it
            // after activation.
            statusLabel = new Label { Text = "상태: " + LumetraLicenseService.StatusText(LumetraLicenseService.Current), Font = LumetraTypography.BodySmall, ForeColor = LumetraTheme.MutedText, Location = new Point(1, 39), AutoSize = true };
            header.Controls.Add(statusLabel);
            Controls.Add(header);

            var codeLabel = CreateFieldLabel("설치 코드");
            codeLabel.Location = new Point(24, 91);
            Controls.Add(codeLabel);
            installationCode = new TextBox
            {
                Location = new Point(24, 114), Size = new Size(508, 28), ReadOnly = true,
                Text = LumetraLicenseService.Current.InstallationCode ?? string.Empty,
                Font = LumetraTypography.Formula, BackColor = LumetraTheme.Titlebar, ForeColor = LumetraTheme.Text,
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(installationCode);
            Controls.Add(CreateButton("코드 복사", new Point(544, 112), new Size(112, 31), false));
            // The handler attaches to the last control added, which is the copy button. The blank
            // check matters because Clipboard.SetText throws on an empty string.
            Controls[Controls.Count - 1].Click += (s, e) => { if (!string.IsNullOrWhiteSpace(installationCode.Text)) Clipboard.SetText(installationCode.Text); };

            var licenseLabel = CreateFieldLabel("라이선스 코드");
            licenseLabel.Location = new Point(24, 157);
            Controls.Add(licenseLabel);
            Controls.Add(new Label { Text = "발급받은 코드를 붙여넣거나 .lic 파일을 불러오세요.", Location = new Point(125, 158), AutoSize = true, Font = LumetraTypography.BodySmall, ForeColor = LumetraTheme.MutedText });
            licenseText = new TextBox
            {
                Location = new Point(24, 181), Size = new Size(632, 82), Multiline = true,
                ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, Font = LumetraTypography.Formula,
                BackColor = LumetraTheme.Titlebar, ForeColor = LumetraTheme.Text, BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(licenseText);
            var pasteButton = CreateButton("붙여넣기", new Point(24, 273), new Size(96, 31), false);
            // Pasting replaces the whole text box content instead of inserting at the caret.
            pasteButton.Click += (s, e) => { if (Clipboard.ContainsText()) licenseText.Text = Clipboard.GetText(); };
            Controls.Add(pasteButton);
            var loadButton = CreateButton(".lic 파일 불러오기", new Point(128, 273), new Size(145, 31), false);
            loadButton.Click += LoadLicenseFile;
            Controls.Add(loadButton);
            var activateButton = CreateButton("활성화", new Point(556, 273), new Size(100, 31), true);
            activateButton.Click += ActivateLicense;
            Controls.Add(activateButton);
            resultLabel = new Label { Location = new Point(25, 314), Size = new Size(630, 22), ForeColor = LumetraTheme.AccentLight, Font = LumetraTypography.BodySmall, AutoEllipsis = true };
            Controls.Add(resultLabel);

            var divider = new Panel { Location = new Point(24, 349), Size = new Size(632, 1), BackColor = LumetraTheme.Border };
            Controls.Add(divider);
            Controls.Add(new Label { Text = "현재 라이선스", Location = new Point(24, 359), AutoSize = true, Font = LumetraTypography.FieldLabel, ForeColor = LumetraTheme.AccentLight });
            licenseDetails = new Panel { Location = new Point(24, 383), Size = new Size(632, 132), BackColor = LumetraTheme.Titlebar };
            Controls.Add(licenseDetails);
            // Each row gets a name key that SetLicenseDetail uses to find its value label, so the
            // keys here and in UpdateLicenseDetails must match.
            AddLicenseDetailRow("고객명", 0, 0, "licensee");
            AddLicenseDetailRow("라이선스 유형", 1, 0, "type");
            AddLicenseDetailRow("상태", 0, 1, "status");
            AddLicenseDetailRow("사용 가능 버전", 1, 1, "versions");
            AddLicenseDetailRow("만료/갱신", 0, 2, "expiry");
            AddLicenseDetailRow("공급업체", 1, 2, "supplier");
            AddLicenseDetailRow("License ID", 0, 3, "licenseId");
            licenseNoticeLabel = new Label { Location = new Point(25, 521), Size = new Size(630, 38), ForeColor = LumetraTheme.MutedText, Font = LumetraTypography.ChartTick };
            Controls.Add(licenseNoticeLabel);
            UpdateLicenseDetails(LumetraLicenseService.Current);

            var closeButton = CreateButton("닫기", new Point(556, 570), new Size(100, 31), false);
            closeButton.Click += (s, e) => Close();
            Controls.Add(closeButton);
            // Enter triggers activation and Escape closes the dialog.
            AcceptButton = activateButton;
            CancelButton = closeButton;

            // The scroll host is added last. The loop then moves every earlier control into it, in
            // order, until only the host is left on the form, which keeps the designed layout
            // scrollable on small screens.
            var scrollHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = LumetraTheme.AppBackground };
            Controls.Add(scrollHost);
            while (Controls.Count > 1)
            {
                var child = Controls[0];
                Controls.RemoveAt(0);
                scrollHost.Controls.Add(child);
            }
            // Keeps the header as wide as the visible area, for example narrower once a vertical
            // scrollbar appears.
            scrollHost.Layout += (s, e) => { if (header.Width != scrollHost.ClientSize.Width) header.Width = scrollHost.ClientSize.Width; };

            LumetraDpiMetrics.Enable(this, 96);
            // Both size arguments match the 680 by 610 client size set above.
            LumetraDialogScreenFit.Enable(this, new Size(680, 610), scrollHost, new Size(680, 610));
        }

        private static Label CreateFieldLabel(string text)
        {
            return new Label { Text = text, AutoSize = true, Font = LumetraTypography.FieldLabel, ForeColor = LumetraTheme.Text };
        }

        private void AddLicenseDetailRow(string labelText, int column, int line, string name)
        {
            int x = column == 0 ? 12 : 322;
            int y = 8 + (line * 29);
            licenseDetails.Controls.Add(new Label { Text = labelText, Location = new Point(x, y), Size = new Size(88, 20), AutoEllipsis = true, Font = LumetraTypography.ChartTick, ForeColor = LumetraTheme.MutedText });
            licenseDetails.Controls.Add(new Label { Name = "licenseDetail_" + name, Text = "—", Location = new Point(x + 88, y), Size = new Size(210, 20), AutoEllipsis = true, Font = LumetraTypography.BodySmall, ForeColor = LumetraTheme.Text });
        }

        private void UpdateLicenseDetails(LumetraLicenseSnapshot snapshot)
        {
            string licenseType = GetLicenseTypeText(snapshot);

            SetLicenseDetail("licensee", snapshot.LicenseeName ?? "미등록");
            SetLicenseDetail("type", licenseType);
            SetLicenseDetail("status", LumetraLicenseService.StatusText(snapshot));
            // The version list is only meaningful when the license type parsed, otherwise a dash
            // is shown.
            SetLicenseDetail("versions", snapshot.Type.HasValue ? snapshot.AllowedMajorVersionsText : "—");
            // The expiry is shown as a local date. PartnerEvaluation without a date shows the
            // no-limit text instead of a dash.
            SetLicenseDetail("expiry", snapshot.ExpiresAtUtc.HasValue
                ? snapshot.ExpiresAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd")
                : (snapshot.Type == LumetraLicenseType.PartnerEvaluation ? "기간 제한 없음" : "—"));
            SetLicenseDetail("supplier", snapshot.SupplierName ?? "—");
            SetLicenseDetail("licenseId", snapshot.LicenseId ?? "—");

            // The notice text depends only on the type; with no type it prompts the user to
            // activate.
            if (snapshot.Type == LumetraLicenseType.Commercial && snapshot.ExpiresAtUtc.HasValue)
                licenseNoticeLabel.Text = "본 제품 라이선스는 정품 사용 확인과 지원 정보 갱신을 위해 1년 단위로 무상 갱신됩니다. 갱신 시 구매한 라이선스 공급업체에 문의해 주세요. 갱신 비용은 없습니다.";
            else if (snapshot.Type == LumetraLicenseType.PartnerEvaluation)
                licenseNoticeLabel.Text = "파트너 평가 및 고객 시연용 라이선스입니다. 기간 제한 없이 사용할 수 있으며 재판매 및 양도할 수 없습니다.";
            else if (snapshot.Type == LumetraLicenseType.Trial)
                licenseNoticeLabel.Text = "기간제 평가 라이선스는 최초 활성화일부터 표시된 만료일까지 사용할 수 있습니다.";
            else
                licenseNoticeLabel.Text = "라이선스 활성화 후 고객 및 발급 정보를 이곳에서 확인할 수 있습니다.";
        }

        private static string GetLicenseTypeText(LumetraLicenseSnapshot snapshot)
        {
            // With no type, Missing is shown as not activated, and every other status as needing
            // verification.
            if (!snapshot.Type.HasValue)
                return snapshot.Status == LumetraLicenseStatus.Missing ? "미활성화" : "검증/활성화 확인 필요";

            switch (snapshot.Type.Value)
            {
                case LumetraLicenseType.Trial:
                    return "기간제 평가판 (Trial)";
                case LumetraLicenseType.Commercial:
                    return "정식 사용자 (Commercial)";
                // The default branch covers PartnerEvaluation and any other enum value.
                default:
                    return "파트너 평가용 (PartnerEvaluation)";
            }
        }

        private void SetLicenseDetail(string name, string value)
        {
            // The indexer lookup by name returns null for an unknown key, and in that case nothing
            // is updated.
            var control = licenseDetails.Controls["licenseDetail_" + name];
            if (control != null) control.Text = value;
        }

        private static Button CreateButton(string text, Point location, Size size, bool primary)
        {
            return new LumetraFlatButton
            {
                Text = text, Location = location, Size = size,
                BackColor = primary ? LumetraTheme.Accent : LumetraTheme.Titlebar,
                ForeColor = LumetraTheme.Text,
                Font = primary ? LumetraTypography.PrimaryAction : LumetraTypography.ActionButton,
                FlatStyle = FlatStyle.Flat,
                CornerRadius = 5,
                FlatAppearance = { BorderColor = primary ? LumetraTheme.AccentLight : LumetraTheme.Border, MouseOverBackColor = LumetraTheme.Hover }
            };
        }

        private void LoadLicenseFile(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "라이선스 파일 불러오기";
                dialog.Filter = "Lumetra 라이선스 (*.lic)|*.lic|모든 파일 (*.*)|*.*";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var file = new FileInfo(dialog.FileName);
                // Files over 16384 bytes are rejected before reading, so an oversized file never
                // reaches the text box.
                if (file.Length > 16384)
                {
                    MessageBox.Show(this, "라이선스 파일이 허용된 크기(16 KiB)를 초과합니다.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The file is only loaded into the text box; nothing is verified or saved until
                // Activate is clicked.
                licenseText.Text = File.ReadAllText(dialog.FileName);
                resultLabel.Text = "라이선스 파일을 불러왔습니다. 내용을 확인한 뒤 활성화를 선택하세요.";
            }
        }

        private void ActivateLicense(object sender, EventArgs e)
        {
            // A null message falls back to a generic prompt to check the code.
            if (!LumetraLicenseService.Activate(licenseText.Text, out var message))
            {
                MessageBox.Show(this, message ?? "라이선스를 확인하지 못했습니다. 코드를 확인한 뒤 다시 시도해 주세요.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            UpdateActivationStatus("라이선스가 활성화되었습니다.");
        }

        private void UpdateActivationStatus(string detail)
        {
            // Runs Initialize again and rebuilds every field from the fresh snapshot. Because
            // Activate also succeeds for GracePeriod and Expired, the success text can appear
            // alongside a restricted status.
            LumetraLicenseService.Initialize();
            var snapshot = LumetraLicenseService.Current;
            statusLabel.Text = "상태: " + LumetraLicenseService.StatusText(snapshot);
            installationCode.Text = snapshot.InstallationCode ?? string.Empty;
            UpdateLicenseDetails(snapshot);
            resultLabel.Text = detail;
        }
    }
}
