/*
 * Desktop storage adapters that write into the shared AppSettings file. DesktopLoginVault keeps
 * each saved login under its scope key in SavedLogins. The value is base64 of DPAPI-protected
 * "userId\npassword" bytes, bound to the current Windows user and a fixed entropy. DesktopOptions
 * maps LocalOptions to and from the same settings object. It seals the activation and licensing
 * values through DeviceSecret on save and opens them on read. Each change saves the whole settings
 * file at once.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop
{
    /// حفظ بيانات الدخول في Windows بحماية DPAPI.
    public sealed class DesktopLoginVault : PublishingERP.Presentation.ILoginVault
    {
        /// <summary>
        /// The same entropy must be passed to Protect and Unprotect. With different bytes, no
        /// existing entry decrypts and Load returns null.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Briderix.SavedLogin.v1");
        private readonly AppSettings _settings;

        public DesktopLoginVault(AppSettings settings)
        {
            _settings = settings;
        }

        public SavedLogin? Load(string scope)
        {
            if (_settings.SavedLogins is null || !_settings.SavedLogins.TryGetValue(scope, out string? protectedValue))
            {
                return null;
            }
            try
            {
                // A base64 or DPAPI failure, such as data sealed under another Windows user, is
                // caught below and treated as no saved login.
                string plain = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), Entropy, DataProtectionScope.CurrentUser));
                int newline = plain.IndexOf('\n');
                // Splits at the first newline, so only the password may contain '\n'. For example,
                // "u1\na\nb" gives user "u1" and password "a\nb". Text with no newline counts as
                // no login.
                return newline < 0 ? null : new SavedLogin(plain[..newline], plain[(newline + 1)..]);
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                return null;
            }
        }

        public void Save(string scope, SavedLogin login)
        {
            byte[] plain = Encoding.UTF8.GetBytes(login.UserId + "\n" + login.Password);
            byte[] sealedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            (_settings.SavedLogins ??= [])[scope] = Convert.ToBase64String(sealedBytes);
            // Writes an existing scope's entry over and creates the dictionary on first use. The
            // file is saved immediately.
            _settings.Save();
        }

        public void Clear(string scope)
        {
            if (_settings.SavedLogins is not null && _settings.SavedLogins.Remove(scope))
            {
                if (_settings.SavedLogins.Count == 0)
                {
                    // An emptied dictionary becomes null again, which Load treats as nothing
                    // saved.
                    _settings.SavedLogins = null;
                }
                // The file is written only when an entry was actually removed.
                _settings.Save();
            }
        }
    }

    /// الإعدادات المحلية الموحّدة: يجعل نافذة الخيارات تكتب في ملف إعدادات الجهاز نفسه.
    public sealed class DesktopOptions : ILocalOptions
    {
        private readonly AppSettings _settings;

        public DesktopOptions(AppSettings settings)
        {
            _settings = settings;
            if (DeviceSecret.IsPlain(settings.CloudActivation) || DeviceSecret.IsPlain(settings.Licensing) || DeviceSecret.IsPlain(settings.WarehouseLicensing))
            {
                // Current opens each value first, and Save seals it again, so plain secrets are
                // rewritten sealed without losing their content.
                Save(Current); // one-time migration of plain values to the sealed form
            }
        }

        /// <summary>
        /// Null folders fall back to the defaults, and any language other than "en" is read as
        /// "ar".
        /// </summary>
        public LocalOptions Current => new(_settings.BackupFolder, _settings.PrintFolder ?? AppSettings.DefaultPrintFolder,
            _settings.ExportFolder ?? AppSettings.DefaultExportFolder, _settings.OpenAfterPrint, _settings.Language == "en" ? "en" : "ar",
            _settings.Mode, _settings.CloudCompany, _settings.CloudCompanyName, DeviceSecret.Open(_settings.CloudActivation), DeviceSecret.Open(_settings.Licensing),
            _settings.ReportFavorites, DeviceSecret.Open(_settings.WarehouseLicensing), _settings.WarehouseMode);

        public void Save(LocalOptions options)
        {
            _settings.BackupFolder = options.BackupFolder;
            _settings.PrintFolder = options.PrintFolder;
            _settings.ExportFolder = options.ExportFolder;
            _settings.OpenAfterPrint = options.OpenAfterPrint;
            _settings.Language = options.Language;
            _settings.Mode = options.Mode;
            // Choosing a mode ends the first-start pending state; a null mode leaves ModePending
            // unchanged.
            if (options.Mode is not null)
            {
                _settings.ModePending = false;
            }
            _settings.CloudCompany = options.CloudCompany;
            _settings.CloudCompanyName = options.CloudCompanyName;
            _settings.CloudActivation = DeviceSecret.Seal(options.CloudActivation);
            _settings.Licensing = DeviceSecret.Seal(options.Licensing);
            _settings.ReportFavorites = options.ReportFavorites;
            _settings.WarehouseLicensing = DeviceSecret.Seal(options.WarehouseLicensing);
            _settings.WarehouseMode = options.WarehouseMode;
            // Every field above is persisted together in one write of the settings file.
            _settings.Save();
        }
    }
}
