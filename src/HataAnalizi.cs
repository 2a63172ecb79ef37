/*
 * Turns failures from the download, extraction and setup steps of an unattended database server
 * and management-tool install into KurulumHatasi reports. Each report carries a step name, a
 * Turkish cause text, ordered remedy steps, a technical-detail block and sometimes an extra log
 * folder. Callers pass whatever they have: a caught exception, or a ProcessSonucu holding an exit
 * code and captured output. Download and launch failures are sorted by exception type, Win32 code
 * or WebException status. SQL setup failures also read the Summary.txt written during that run
 * and, when the engine fails to start, the instance ERRORLOG and fsutil output. TekrarDenenebilir
 * lets a download loop decide on a retry before Indirme builds the final report, and the class
 * holds no state beyond one constant.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ElnoNia
{
    /// <summary>
    /// Kurulum adımlarından gelen ham hata çıktılarını kullanıcıya gösterilecek, aksiyon basamaklarıyla
    /// zenginleştirilmiş KurulumHatasi nesnelerine çevirir. SQL Server Summary.txt ve diğer Microsoft log
    /// dosyalarından otomatik konu çıkarma dahil tüm desen eşleştirmeleri tek yerde.
    /// </summary>
    internal static class HataAnalizi
    {
        /// <summary>
        /// Shared closing remedy step. It is appended to the generic and fallback lists so that
        /// unclassified failures end with a request to send the log and the copied technical
        /// details.
        /// </summary>
        private const string DestekNotu =
            "Sorun devam ederse log dosyasını ve bu penceredeki 'Teknik detay' bölümünü " +
            "('Detayları Kopyala') Nova Bilişim destek ekibine iletin.";

        // --------------------------------------------------------------------
        // Güncelleme denetimi hatası mı? ("UpdateResult")
        // --------------------------------------------------------------------
        public static bool GuncellemeDenetimiHatasi(ProcessSonucu r)
        {
            // True when the exit code equals this one value, or when the captured output contains
            // UpdateResult in any letter case. A null Cikti leaves only the exit-code test.
            // SqlKurulum uses this as its second branch, so it is reached only when the
            // engine-startup test does not match.
            return r.ExitCode == -2022834173
                || (r.Cikti != null
                    && r.Cikti.IndexOf("UpdateResult", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // Sadece geçici ağ / TLS el sıkışma hataları için true — 404, 403, 407 gibi kalıcı HTTP hataları false,
        // disk dolu da false (tekrar denesek de fayda etmeyecek).
        public static bool TekrarDenenebilir(WebException ex)
        {
            // Disk-full is tested first, across the whole inner-exception chain, so a full disk
            // under any WebException status is never reported as retryable.
            if (IcHata<IOException>(ex) is IOException io && DiskDolu(io)) return false;

            // The status decides the rest. For example, a ProtocolError with HTTP 503 returns true
            // and one with 404 or 407 returns false; a ProtocolError whose Response is not an
            // HttpWebResponse also returns false.
            switch (ex.Status)
            {
                // Certificate and TLS handshake failures return false, so Indirme builds their
                // report at once; that report is the one whose remedies need user action (clock,
                // HTTPS scanning, root updates).
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                    return false;
                case WebExceptionStatus.ProtocolError:
                    var resp = ex.Response as HttpWebResponse;
                    // The cast gives the numeric status, so 500 through 599 and anything higher
                    // count as retryable, and every lower code does not.
                    return resp != null && (int)resp.StatusCode >= 500; // sadece 5xx sunucu tarafı hataları
                default:
                    // Every other status counts as retryable: connect failures, timeouts, dropped
                    // connections, name or proxy resolution failures and any status not listed
                    // here.
                    return true; // bağlantı, zaman aşımı, geçici ağ hataları
            }
        }

        // --------------------------------------------------------------------
        // İndirme hatası
        // --------------------------------------------------------------------
        public static KurulumHatasi Indirme(Exception ex, string adim, string url, string hedef)
        {
            string host = "";
            // The host is only used inside message text. A null or malformed URL makes the Uri
            // constructor throw, the exception is swallowed, and the report is still built with an
            // empty host.
            try { host = new Uri(url).Host; } catch { }

            // The details record the URL, the optional target path, the local clock at report time
            // (useful for the certificate branch) and the full exception text. Detay turns a null
            // exception into an empty string.
            string detay = "URL: " + url +
                (hedef != null ? "\r\nHedef dosya: " + hedef : "") +
                "\r\nBilgisayar tarih/saati: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") +
                "\r\n" + Detay(ex);

            // Disk alanı
            if (IcHata<IOException>(ex) is IOException io2 && DiskDolu(io2))
            {
                // This test runs before the status switch, so a disk-full IOException wrapped in a
                // WebException is reported as a space problem rather than a network one.
                return new KurulumHatasi(adim,
                    "Dosya indirilirken disk doldu. Kurulum dosyalarının kaydedildiği sürücüde yer kalmadı.",
                    new[] {
                        "Windows Ayarlar > Sistem > Depolama bölümünden geçici dosyaları temizleyin ve geri dönüşüm kutusunu boşaltın.",
                        "En az 6 GB boş alan açtıktan sonra 'Kurulumu Tekrar Dene' butonuna basın."
                    }, detay, ex);
            }

            // Dosyaya yazılamadı (antivirus kilitlemesi)
            if (IcHata<UnauthorizedAccessException>(ex) != null ||
                (IcHata<IOException>(ex) is IOException io3 && (io3.HResult & 0xFFFF) == 32))
            {
                // Reached when any exception in the chain is an UnauthorizedAccessException, or
                // when an IOException's HResult has 32 in its low word (HResult & 0xFFFF, the same
                // extraction DiskDolu uses). Both cases get the 'access denied or file in use'
                // report.
                return new KurulumHatasi(adim,
                    "İndirilen dosya diske yazılamadı: erişim reddedildi veya dosya başka bir program tarafından " +
                    "kullanılıyor. Genellikle antivirüs programı yeni inen dosyayı kilitler.",
                    new[] {
                        "Antivirüs programını geçici olarak devre dışı bırakın veya C:\\ProgramData\\RALVANOR_SQL_Kurulum klasörünü istisnalara ekleyin.",
                        "Bu kurulum programının açık başka bir kopyası varsa kapatın.",
                        "'Kurulumu Tekrar Dene' butonuna basın."
                    }, detay, ex);
            }

            // Only the top-level exception is tested for WebException here, not a nested one. Any
            // other type, and a null ex, skips the switch and reaches the generic report at the
            // end.
            if (ex is WebException we)
            {
                switch (we.Status)
                {
                    // DNS failure for the download host. The message embeds the host extracted
                    // above, which is empty when the URL could not be parsed.
                    case WebExceptionStatus.NameResolutionFailure:
                        return new KurulumHatasi(adim,
                            "Microsoft sunucusunun adresi (" + host + ") bulunamadı. Bilgisayarın internet bağlantısı yok " +
                            "ya da DNS çalışmıyor.",
                            new[] {
                                "Tarayıcıdan https://www.microsoft.com adresinin açıldığını kontrol edin.",
                                "Ethernet kablosunu / Wi-Fi bağlantısını kontrol edin; gerekirse modemi yeniden başlatın.",
                                "Şirket ağındaysanız DNS ayarlarını BT sorumlusuna kontrol ettirin.",
                                "İnternet düzeldikten sonra 'Kurulumu Tekrar Dene' butonuna basın."
                            }, detay, ex);

                    // A proxy set in Windows whose own name cannot be resolved is reported
                    // separately from a failure to resolve the target host.
                    case WebExceptionStatus.ProxyNameResolutionFailure:
                        return new KurulumHatasi(adim,
                            "Windows'ta tanımlı proxy sunucusunun adresi bulunamadı; internete proxy üzerinden çıkılamıyor.",
                            new[] {
                                "Ayarlar > Ağ ve İnternet > Ara sunucu (Proxy) bölümünden proxy ayarını kontrol edin; kullanılmıyorsa kapatın.",
                                "Şirket ağındaysanız doğru proxy adresini BT sorumlusundan öğrenin."
                            }, detay, ex);

                    case WebExceptionStatus.ConnectFailure:
                        return new KurulumHatasi(adim,
                            "Microsoft sunucusuna (" + host + ") bağlantı kurulamadı. Güvenlik duvarı, proxy veya " +
                            "antivirüs programı bağlantıyı engelliyor olabilir.",
                            new[] {
                                "Tarayıcıdan https://" + host + " adresine erişilebildiğini kontrol edin.",
                                "Güvenlik duvarında / antivirüste bu programın internete çıkmasına izin verin.",
                                "Şirket ağındaysanız *.microsoft.com, download.microsoft.com ve download.visualstudio.microsoft.com " +
                                "adreslerine izin verilmesini isteyin.",
                                "Mümkünse farklı bir internet bağlantısıyla (ör. cep telefonu hotspot) deneyin."
                            }, detay, ex);

                    // Six transport-level statuses share one 'connection dropped or too slow'
                    // report. TekrarDenenebilir classes all of them as retryable.
                    case WebExceptionStatus.ReceiveFailure:
                    case WebExceptionStatus.SendFailure:
                    case WebExceptionStatus.RequestCanceled:
                    case WebExceptionStatus.ConnectionClosed:
                    case WebExceptionStatus.KeepAliveFailure:
                    case WebExceptionStatus.Timeout:
                        return new KurulumHatasi(adim,
                            "İndirme sırasında internet bağlantısı koptu veya çok yavaşladı (3 kez denendi). " +
                            "Bağlantı kararsız görünüyor.",
                            new[] {
                                "İnternet bağlantınızın sabit olduğundan emin olun; mümkünse kablolu bağlantı kullanın.",
                                "Aynı ağda yoğun indirme yapan başka cihaz/program varsa durdurun.",
                                "'Kurulumu Tekrar Dene' butonuna basın; tamamlanmış indirmeler tekrar yapılmaz."
                            }, detay, ex);

                    // The remedy text embeds the current local time so the user can compare it
                    // with the real time. These are the two statuses TekrarDenenebilir refuses to
                    // retry.
                    case WebExceptionStatus.TrustFailure:
                    case WebExceptionStatus.SecureChannelFailure:
                        return new KurulumHatasi(adim,
                            "Microsoft sunucusuyla güvenli (HTTPS / TLS 1.2) bağlantı kurulamadı. En sık nedenler: " +
                            "bilgisayarın tarih/saatinin yanlış olması, HTTPS trafiğini tarayan antivirüs/proxy veya " +
                            "eski Windows'ta TLS 1.2 desteğinin kapalı olması.",
                            new[] {
                                "Bilgisayarın tarih ve saatini kontrol edin (şu an: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm") +
                                "). Ayarlar > Saat ve dil > 'Saati otomatik ayarla'yı açın.",
                                "Antivirüs programındaki 'HTTPS tarama / SSL denetimi' özelliğini geçici olarak kapatın.",
                                "Windows Update ile bekleyen tüm güncellemeleri (kök sertifika güncellemeleri dahil) yükleyin.",
                                "Ardından 'Kurulumu Tekrar Dene' butonuna basın."
                            }, detay, ex);

                    case WebExceptionStatus.ProtocolError:
                        var resp = we.Response as HttpWebResponse;
                        // A missing or non-HTTP response yields code 0, which matches none of the
                        // checks below and ends in the generic report.
                        int kod = resp != null ? (int)resp.StatusCode : 0;
                        // The code is appended before branching, so every ProtocolError report
                        // carries it, including the generic one reached after the break.
                        detay += "\r\nHTTP durum kodu: " + kod;
                        // 404 and 410 are grouped as a withdrawn link. The remedy says the user
                        // cannot fix this and that the tool needs a new link.
                        if (kod == 404 || kod == 410)
                            return new KurulumHatasi(adim,
                                "Microsoft indirme linkini kaldırmış veya değiştirmiş (HTTP " + kod + "). " +
                                "Bu, kullanıcı tarafında düzeltilebilecek bir sorun değildir; aracın yeni linkle güncellenmesi gerekir.",
                                new[] {
                                    "Bu hatayı Nova Bilişim destek ekibine bildirin; araç güncel linkle yeniden derlenmelidir.",
                                    "Geçici çözüm olarak ilgili kurulum dosyasını Microsoft'un resmi sitesinden elle indirip kurabilirsiniz."
                                }, detay, ex);
                        // 407 means the proxy requires credentials. The remedies avoid the proxy
                        // instead of supplying credentials.
                        if (kod == 407)
                            return new KurulumHatasi(adim,
                                "İnternete çıkış için proxy sunucusu kullanıcı adı/şifre istiyor (HTTP 407). " +
                                "Program proxy kimlik doğrulaması yapamıyor.",
                                new[] {
                                    "BT sorumlusundan bu bilgisayar için download.microsoft.com ve download.visualstudio.microsoft.com " +
                                    "adreslerine proxy'siz/kimliksiz erişim izni isteyin.",
                                    "Veya kurulumu proxy gerektirmeyen bir internet bağlantısıyla yapın."
                                }, detay, ex);
                        // 403 is treated as a network filter blocking the download address.
                        if (kod == 403)
                            return new KurulumHatasi(adim,
                                "Erişim engellendi (HTTP 403). Ağdaki bir web filtresi/güvenlik duvarı Microsoft " +
                                "indirme adresini engelliyor olabilir.",
                                new[] {
                                    "Şirket ağındaysanız BT sorumlusundan download.microsoft.com ve download.visualstudio.microsoft.com " +
                                    "adreslerine izin verilmesini isteyin.",
                                    "Farklı bir internet bağlantısıyla deneyin."
                                }, detay, ex);
                        // Any code from 500 up, for example 502 or 503, gets the wait-and-retry
                        // report, the same range TekrarDenenebilir treats as retryable.
                        if (kod >= 500)
                            return new KurulumHatasi(adim,
                                "Microsoft sunucusu geçici bir hata döndürdü (HTTP " + kod + "). Sorun Microsoft tarafında.",
                                new[] { "Birkaç dakika bekleyip 'Kurulumu Tekrar Dene' butonuna basın." },
                                detay, ex);
                        // Other codes, such as 400 or 401, leave the switch and fall to the
                        // generic report, which still shows the HTTP code in its details.
                        break;
                }
            }

            // Fallback for non-web exceptions and unmatched statuses. A null ex gets a fixed
            // 'unknown error' text instead of a message.
            return new KurulumHatasi(adim,
                "Dosya indirilemedi: " + (ex != null ? ex.Message : "bilinmeyen hata"),
                new[] {
                    "İnternet bağlantısını kontrol edin.",
                    "Antivirüs / güvenlik duvarının bu programı engellemediğinden emin olun.",
                    "'Kurulumu Tekrar Dene' butonuna basın.",
                    DestekNotu
                }, detay, ex);
        }

        // --------------------------------------------------------------------
        // Win32Exception — indirilen EXE başlatılamadı
        // --------------------------------------------------------------------
        public static KurulumHatasi Baslatilamadi(Win32Exception ex, string exe, string adim)
        {
            // The native code is written into the details, so it is visible even when the default
            // branch is taken.
            string teknik = "Dosya: " + exe + "\r\nWin32 hata kodu: " + ex.NativeErrorCode + "\r\n" + Detay(ex);
            // Branches on the NativeErrorCode of a failed process start. Codes not listed below
            // reach the default report with the exception's message.
            switch (ex.NativeErrorCode)
            {
                // Missing file and missing path share one report, which points to the downloaded
                // setup having been removed or quarantined after download.
                case 2: // dosya bulunamadı
                case 3: // yol bulunamadı
                    return new KurulumHatasi(adim,
                        "Kurulum dosyası diskte bulunamadı. İndirildikten sonra antivirüs programı tarafından silinmiş " +
                        "veya karantinaya alınmış olabilir.",
                        new[] {
                            "Antivirüs programının karantina listesini kontrol edin; dosya oradaysa geri yükleyin ve istisnaya ekleyin.",
                            "C:\\ProgramData\\RALVANOR_SQL_Kurulum klasörünü antivirüs istisnalarına ekleyin.",
                            "'Kurulumu Tekrar Dene' butonuna basın."
                        }, teknik, ex);
                // Access denied at launch is attributed to antivirus, application-control policy
                // or folder permissions.
                case 5: // erişim reddedildi
                    return new KurulumHatasi(adim,
                        "Kurulum dosyasını çalıştırma izni reddedildi. Antivirüs, uygulama kontrol politikası " +
                        "(AppLocker/Smart App Control) veya klasör izinleri engelliyor olabilir.",
                        new[] {
                            "Antivirüs programını geçici olarak kapatıp tekrar deneyin.",
                            "Şirket bilgisayarıysa BT sorumlusundan Microsoft imzalı kurulum dosyalarının çalıştırılmasına izin vermesini isteyin."
                        }, teknik, ex);
                case 193: // geçersiz Win32 uygulaması
                // 216 is handled exactly like 193. The remedy deletes the cache folder so the file
                // is downloaded again.
                case 216:
                    return new KurulumHatasi(adim,
                        "Kurulum dosyası bozuk veya bu Windows'ta çalıştırılamayan bir biçimde (geçersiz Win32 uygulaması).",
                        new[] {
                            "C:\\ProgramData\\RALVANOR_SQL_Kurulum klasörünü silip 'Kurulumu Tekrar Dene' butonuna basın; dosya yeniden indirilir.",
                            "Windows'un 64 bit olduğundan emin olun."
                        }, teknik, ex);
                // The code's own comment marks this as a virus block. The remedy sends the user to
                // the protection history to allow the file.
                case 225: // virüs engeli
                    return new KurulumHatasi(adim,
                        "Windows Defender / antivirüs, kurulum dosyasını tehdit olarak işaretleyip engelledi " +
                        "(Microsoft imzalı dosyalarda bu genellikle yanlış alarmdır).",
                        new[] {
                            "Windows Güvenliği > Virüs ve tehdit koruması > Koruma geçmişi bölümünden engellenen dosyaya izin verin.",
                            "C:\\ProgramData\\RALVANOR_SQL_Kurulum klasörünü istisnalara ekleyip tekrar deneyin."
                        }, teknik, ex);
                // The remedy relaunches the program with elevation and says completed downloads
                // are kept.
                case 740: // yükseltilmiş yetki gerekli ama elde yok
                    return new KurulumHatasi(adim,
                        "Bu kurulum adımı yönetici yetkisi gerektiriyor ancak program yönetici olarak çalışmıyor.",
                        new[] {
                            "Programı kapatın, EXE'ye sağ tıklayıp 'Yönetici olarak çalıştır' seçin.",
                            "Yönetici izni penceresinde 'Evet' seçin; kurulum kaldığı yerden devam eder, indirilen dosyalar tekrar indirilmez."
                        }, teknik, ex);
                // Unlisted codes show the exception message, two general remedies and the shared
                // support note.
                default:
                    return new KurulumHatasi(adim,
                        "Kurulum dosyası başlatılamadı: " + ex.Message,
                        new[] { "Bilgisayarı yeniden başlatıp tekrar deneyin.", "Antivirüs programını geçici olarak kapatıp deneyin.", DestekNotu },
                        teknik, ex);
            }
        }

        // --------------------------------------------------------------------
        // SQL Server kurulum medyası indirme hatası
        // --------------------------------------------------------------------
        public static KurulumHatasi SqlMedyaIndirme(ProcessSonucu r, string mediaDir)
        {
            // The details hold the exit code in decimal and hex, the media folder, the free space
            // on that folder's drive, where the temp SSEI logs are, and the last 40 output lines.
            string teknik = "Çıkış kodu: " + Kod(r.ExitCode) + "\r\nMedya klasörü: " + mediaDir + "\r\n" + BosAlan(mediaDir) +
                            "\r\nMicrosoft log klasörü: " + Path.GetTempPath() + " (SSEI ile başlayan klasör/dosyalar)" +
                            "\r\n--- Çıktının son satırları ---\r\n" + SonSatirlar(r.Cikti, 40);
            // The step name is fixed rather than passed in. No exception is attached, because this
            // failure comes from a process exit code.
            var ex = new KurulumHatasi(
                "Kurulum dosyaları hazırlanıyor",
                "SQL Server kurulum dosyaları (yaklaşık 250-300 MB) Microsoft sunucusundan indirilemedi. " +
                "Microsoft indirme aracı " + Kod(r.ExitCode) + " koduyla durdu. " +
                "Genellikle internet kesintisi, güvenlik duvarı/proxy engeli veya disk alanı yetersizliğinden kaynaklanır.",
                new[] {
                    "İnternet bağlantınızın sabit olduğundan emin olun.",
                    "Güvenlik duvarı / proxy'nin download.microsoft.com adresine izin verdiğini kontrol edin.",
                    "Antivirüs programını geçici olarak kapatın.",
                    "C: sürücüsünde en az 6 GB boş alan olduğundan emin olun.",
                    "'Kurulumu Tekrar Dene' butonuna basın.",
                    DestekNotu
                }, teknik);
            // Unlike PaketAcma and MedyaBulunamadi, this report also carries an extra log folder,
            // the same temp path named in the details.
            ex.EkLogKlasoru = Path.GetTempPath(); // SSEI loglarını aç butonu çalışsın
            return ex;
        }

        // --------------------------------------------------------------------
        // Paket açma hatası
        // --------------------------------------------------------------------
        public static KurulumHatasi PaketAcma(ProcessSonucu r, string paket, string extractDir)
        {
            // Only the last 30 output lines are kept here, against 40 for the media download. Free
            // space is measured on the extraction target's drive.
            string teknik = "Paket: " + paket + "\r\nHedef: " + extractDir + "\r\nÇıkış kodu: " + Kod(r.ExitCode) + "\r\n" +
                            BosAlan(extractDir) + "\r\n--- Çıktının son satırları ---\r\n" + SonSatirlar(r.Cikti, 30);
            // Uses the same step name as the media download, since both belong to preparing the
            // setup files.
            return new KurulumHatasi(
                "Kurulum dosyaları hazırlanıyor",
                "İndirilen SQL Server paketi açılamadı (" + Kod(r.ExitCode) + "). " +
                "Antivirüs programı açılan dosyalara müdahale etmiş veya diskte yer kalmamış olabilir.",
                new[] {
                    "Antivirüs programını geçici olarak kapatın veya C:\\ProgramData\\RALVANOR_SQL_Kurulum klasörünü istisnalara ekleyin.",
                    "C: sürücüsünde en az 6 GB boş alan olduğundan emin olun.",
                    "'Kurulumu Tekrar Dene' butonuna basın; paket tekrar açılır (yeniden indirilmez).",
                    DestekNotu
                }, teknik);
        }

        // Paket açıldı ama SQL setup.exe beklenen klasörlerde yok.
        public static KurulumHatasi MedyaBulunamadi(string mediaDir, string extractDir)
        {
            // Builds the only technical detail: a listing of both folders, so support can see what
            // the download actually left.
            var sb = new StringBuilder();
            // Both folders are listed even if they are the same path. A missing folder gets a note
            // instead of a listing.
            foreach (var klasor in new[] { mediaDir, extractDir })
            {
                sb.AppendLine("--- " + klasor + " ---");
                if (!Directory.Exists(klasor)) { sb.AppendLine("(klasör yok)"); continue; }
                // The search is recursive, and Take(40) limits the output to the first 40 full
                // paths per folder.
                foreach (var f in Directory.GetFiles(klasor, "*.*", SearchOption.AllDirectories).Take(40))
                    sb.AppendLine(f);
            }
            // There is no exit code at this point, because the download tool reported success and
            // only setup.exe is missing.
            return new KurulumHatasi(
                "Kurulum dosyaları hazırlanıyor",
                "Microsoft indirme aracı başarılı göründü ancak SQL Server kurulum programı (setup.exe) bulunamadı. " +
                "İndirme eksik kalmış veya antivirüs bazı dosyaları silmiş olabilir.",
                new[] {
                    "Antivirüs programının karantina listesini kontrol edin.",
                    "C:\\ProgramData\\RALVANOR_SQL_Kurulum klasörünü silip 'Kurulumu Tekrar Dene' butonuna basın.",
                    DestekNotu
                }, sb.ToString());
        }

        // --------------------------------------------------------------------
        // SQL Server kurulum hatası (setup.exe) — çıktı parse eden tek dal.
        // --------------------------------------------------------------------
        public static KurulumHatasi SqlKurulum(ProcessSonucu r, string instance, DateTime baslangic)
        {
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // Setup logs are looked for under Program Files, in the folder named by
            // Surum.SqlKlasorNo. The same programFiles value is passed on to ErrorlogSatirlari.
            string setupLog = Path.Combine(programFiles, "Microsoft SQL Server", Surum.SqlKlasorNo, "Setup Bootstrap", "Log");

            string summaryPath = Path.Combine(setupLog, "Summary.txt");
            string ozet = null;
            try
            {
                // Summary.txt is overwritten by each run, so it counts only if written no earlier
                // than one minute before baslangic. With a start time T, a file written at T minus
                // 30 seconds is read and one from T minus 10 minutes is ignored. Any read error
                // leaves ozet null, and every later step handles null.
                if (File.Exists(summaryPath) && File.GetLastWriteTime(summaryPath) >= baslangic.AddMinutes(-1))
                    ozet = File.ReadAllText(summaryPath);
            }
            catch { }

            // The exit message is pulled out separately because it is shown on its own line;
            // HataKonulari skips that key so it is not listed twice.
            string cikisMesaji = Alan(ozet, "Exit message");
            // Topics come from both the setup's stdout and the Summary fields. They feed the
            // pattern text below and the user message through KonuMetni.
            var konular = HataKonulari(ozet, r.Cikti);

            // Summary.txt'deki "Failed" geçen satırlar (en fazla 20).
            string failedSatirlar = ozet != null
                ? string.Join("\r\n", ozet.Split('\n').Select(l => l.TrimEnd('\r'))
                    .Where(l => l.IndexOf("Failed", StringComparison.OrdinalIgnoreCase) >= 0).Take(20))
                : "";

            // The details are built in order: instance, exit code, the Summary path or a not-found
            // note, then the Exit fields and Failed lines when Summary exists, then the last 40
            // output lines. The engine-startup branch appends more sections after these.
            var teknik = new StringBuilder();
            teknik.AppendLine("Instance: " + instance);
            teknik.AppendLine("Çıkış kodu: " + Kod(r.ExitCode));
            teknik.AppendLine("Summary.txt: " + (ozet != null ? summaryPath : "(bu kuruluma ait Summary.txt bulunamadı)"));
            if (ozet != null)
            {
                teknik.AppendLine("Exit message: " + cikisMesaji);
                teknik.AppendLine("Exit facility code: " + Alan(ozet, "Exit facility code"));
                teknik.AppendLine("Exit error code: " + Alan(ozet, "Exit error code"));
                // The Failed header is added only when at least one line in Summary contains
                // Failed, and at most 20 such lines are kept.
                if (failedSatirlar.Length > 0)
                    teknik.AppendLine("--- Summary.txt içindeki başarısız satırlar ---\r\n" + failedSatirlar);
            }
            teknik.AppendLine("--- Kurulum çıktısının son satırları ---");
            teknik.AppendLine(SonSatirlar(r.Cikti, 40));

            // All pattern tests below search this single lower-cased text, which joins the exit
            // message, the Failed lines, the collected topics and the raw output. That is why
            // every literal they look for is lower case. A null Cikti adds nothing.
            string hepsi = (cikisMesaji + "\n" + failedSatirlar + "\n" + string.Join("\n", konular.ToArray()) + "\n" + r.Cikti).ToLowerInvariant();

            // Exactly one branch assigns sonuc and the first matching test wins. The order of the
            // chain therefore decides which report is shown when several phrases appear, and the
            // general 1603 test is last before the fallback.
            KurulumHatasi sonuc;

            // Remedy shared by most branches. It names the product year from Surum.SqlYil and the
            // instance that may be left half-installed.
            string instanceTemizleme = "Kurulum yarım kalmış bir instance bıraktıysa Denetim Masası > Programlar ve Özellikler > 'Microsoft SQL Server " + Surum.SqlYil + "' altından '" + instance + "' instance'ını kaldırın.";

            // Veritabanı motoru ilk başlatmada çalışamadı ("recovery handle"). Yeni NVMe disklerde en sık neden
            // diskin 4 KB'tan büyük sektör boyutu bildirmesidir (stornvme ForcedPhysicalSectorSizeInBytes ile 4095'e zorlanır).
            if (r.ExitCode == -2061893606 || r.ExitCode == -2061893607 || hepsi.Contains("recovery handle") || hepsi.Contains("startup handle"))
            {
                // Only this branch runs extra diagnostics: fsutil sector info for drive C and the
                // error lines of the instance's ERRORLOG, both appended to the details.
                string sector = SistemBilgisi.KomutCiktisi("fsutil", "fsinfo sectorinfo C:");
                string erl = ErrorlogSatirlari(programFiles, instance);
                teknik.AppendLine("--- fsutil fsinfo sectorinfo C: ---\r\n" + sector);
                teknik.AppendLine("--- ERRORLOG (hata satırları) ---\r\n" + erl);

                // Reads the atomicity sector size from the fsutil text. If the line is absent,
                // Success is false.
                var m = Regex.Match(sector, @"PhysicalBytesPerSectorForAtomicity\s*:\s*(\d+)");
                // For example, '...ForAtomicity : 8192' parses to 8192, and 8192 > 4096 makes this
                // true. A value of 4096, or text that does not parse, leaves it false.
                bool fiziksel4KBTanBuyuk = m.Success && int.TryParse(m.Groups[1].Value, out int bps) && bps > 4096;
                // An ERRORLOG line containing 'misaligned' also selects the definite sector-size
                // wording, even when fsutil gave no usable number.
                bool misaligned = erl.IndexOf("misaligned", StringComparison.OrdinalIgnoreCase) >= 0;

                // Both outcomes use the same remedy list; only the cause sentence changes. The
                // first step is the registry command that forces the reported sector size,
                // followed by a restart and instance cleanup.
                sonuc = new KurulumHatasi(
                    "SQL Server kurulumu",
                    "SQL Server dosyaları kuruldu ancak SQL Server servisi ilk kez başlatılırken çalışamadı " +
                    "('Wait on the Database Engine recovery handle failed'). " +
                    (fiziksel4KBTanBuyuk || misaligned
                        ? "İnceleme sonucu: Diskiniz 4 KB'tan büyük sektör boyutu bildiriyor. Bu, Windows 11 ve yeni NVMe disklerde bilinen bir sorundur ve SQL Server'ın başlamasını engeller."
                        : "Windows 11 / yeni NVMe disklerde en sık nedeni diskin 4 KB'tan büyük sektör boyutu bildirmesidir; " +
                          "antivirüs veya servis hesabı izinleri de buna yol açabilir."),
                    new[] {
                        "Yönetici olarak Komut İstemi (CMD) açın ve şu komutu çalıştırın:  reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\stornvme\\Parameters\\Device\" /v \"ForcedPhysicalSectorSizeInBytes\" /t REG_MULTI_SZ /d \"* 4095\" /f",
                        "Bilgisayarı yeniden başlatın.",
                        instanceTemizleme,
                        "Bu programı tekrar çalıştırın.",
                        "Sorun sürerse antivirüs programını geçici olarak kapatıp deneyin. Teknik detaydaki ERRORLOG satırları kesin nedeni gösterir.",
                        DestekNotu
                    }, teknik.ToString());
            }
            else if (GuncellemeDenetimiHatasi(r))
            {
                // Reached when GuncellemeDenetimiHatasi matches by exit code or by UpdateResult in
                // the output. Like the later branches, it appends the topics through KonuMetni.
                sonuc = new KurulumHatasi(
                    "SQL Server kurulumu",
                    "SQL Server kurulumu, Microsoft Update üzerinden güncelleme denetimi yaparken başarısız oldu " +
                    "('UpdateResult'). Program güncelleme denetimi olmadan da denedi. En sık nedenler: Windows Update servisinin kapalı veya " +
                    "bozuk olması, bilgisayarın bir WSUS sunucusuna bağlı olması ya da ağın Microsoft Update'i engellemesi." + KonuMetni(konular, cikisMesaji),
                    new[] {
                        "Hizmetler (services.msc) içinde 'Windows Update' servisinin Devre dışı olmadığını kontrol edin; Elle veya Otomatik yapıp başlatın.",
                        "Ayarlar > Windows Update'ten 'Güncelleştirmeleri denetle' ile Windows Update'in çalıştığını doğrulayın.",
                        "Şirket ağındaysanız BT sorumlusundan Microsoft Update / WSUS erişimini kontrol etmesini isteyin.",
                        instanceTemizleme,
                        "Bilgisayarı yeniden başlatıp bu programı tekrar çalıştırın.",
                        DestekNotu
                    }, teknik.ToString());
            }
            else if (hepsi.Contains("rebootrequiredcheck") || hepsi.Contains("restart computer") ||
                     hepsi.Contains("pending restart") || hepsi.Contains("computer restart is required") ||
                     hepsi.Contains("reboot is required"))
            {
                // Any of five restart phrases selects this branch. Unlike most others, it offers
                // no instance-cleanup step.
                sonuc = new KurulumHatasi(
                    "SQL Server kurulumu",
                    "Windows yeniden başlatma bekliyor (önceki bir güncelleme veya kurulum yüzünden). " +
                    "SQL Server kurulumu, bekleyen yeniden başlatma varken devam etmez." + KonuMetni(konular, cikisMesaji),
                    new[] {
                        "Bilgisayarı yeniden başlatın (Kapat + Aç değil, 'Yeniden başlat' seçin).",
                        "Windows Update'te bekleyen güncelleme varsa tamamlanmasını bekleyin ve gerekirse bir kez daha yeniden başlatın.",
                        "Ardından bu programı tekrar çalıştırın."
                    }, teknik.ToString());
            }
            else if (r.ExitCode == 1618 || hepsi.Contains("another installation") || hepsi.Contains("_msiexecute") || Regex.IsMatch(hepsi, @"\b1618\b"))
            {
                // 1618 is tested both as the exit code and as a whole number in the combined
                // output, along with 'another installation' and '_msiexecute'.
                sonuc = new KurulumHatasi(
                    "SQL Server kurulumu",
                    "Aynı anda başka bir kurulum çalışıyor (çoğunlukla arka planda Windows Update). " +
                    "Windows aynı anda yalnızca bir kuruluma izin verir." + KonuMetni(konular, cikisMesaji),
                    new[] {
                        "Açık olan diğer kurulum programlarını kapatın.",
                        "Windows Update'in güncelleme yükleyip yüklemediğini kontrol edin; bitmesini bekleyin.",
                        "Emin değilseniz bilgisayarı yeniden başlatın ve bu programı tekrar çalıştırın."
                    }, teknik.ToString());
            }
            else if (hepsi.Contains("instance name") &&
                     (hepsi.Contains("already") || hepsi.Contains("in use") || hepsi.Contains("exists")))
            {
                // Needs 'instance name' together with 'already', 'in use' or 'exists', so the
                // words 'instance name' alone do not trigger it.
                sonuc = new KurulumHatasi(
                    "SQL Server kurulumu",
                    "'" + instance + "' adlı bir SQL Server instance'ı zaten var veya önceki yarım kurulumdan kalmış kayıtlar mevcut." + KonuMetni(konular, cikisMesaji),
                    new[] {
                        instanceTemizleme,
                        "Bilgisayarı yeniden başlatıp bu programı tekrar çalıştırın; program bir sonraki boş adı (ERP12_2, ERP12_3...) kullanır."
                    }, teknik.ToString());
            }
            else if (Regex.IsMatch(hepsi, @"password (does not|doesn't) meet|password validation failed|strong password|password complexity|does not meet (the )?windows password policy"))
            {
                // The regex alternatives cover several English wordings of a password-policy
                // rejection. hepsi is already lower case, so no ignore-case option is needed.
                sonuc = new KurulumHatasi(
                    "SQL Server kurulumu",
                    "SA şifresi bu bilgisayarın / etki alanının (domain) şifre politikasını karşılamıyor. " +
                    "Domain şifre politikası daha uzun veya karmaşık şifre istiyor olabilir." + KonuMetni(konular, cikisMesaji),
                    new[] {
                        "Bilgisayar bir etki alanına (domain) bağlıysa BT sorumlusundan şifre politikasını öğrenin.",
                        "Kurulum ekranındaki SA şifresi kutusuna daha uzun ve karmaşık bir şifre yazıp tekrar deneyin.",
                        instanceTemizleme
                    }, teknik.ToString());
            }
            else if (hepsi.Contains("disk space") || hepsi.Contains("not enough space") ||
                     hepsi.Contains("0x80070070") || Regex.IsMatch(hepsi, "insufficient(?! (privilege|permission))"))
            {
                // Any of four strings selects the disk-space report; 'insufficient' counts unless
                // privileges or permissions follow, as those are no disk shortage. Because this
                // test comes after the restart, concurrency, instance and password tests, those
                // reports win when their phrases also appear.
                sonuc = new KurulumHatasi(
                    "SQL Server kurulumu",
                    "SQL Server kurulumu için diskte yeterli boş alan kalmadı." + KonuMetni(konular, cikisMesaji),
                    new[] { "C: sürücüsünde en az 6 GB boş alan açın (Ayarlar > Sistem > Depolama > Geçici dosyalar).",
                            instanceTemizleme, "Bu programı tekrar çalıştırın." }, teknik.ToString());
            }
            else if (hepsi.Contains(".net framework"))
            {
                // The literal '.net framework' anywhere in the combined text selects this branch.
                sonuc = new KurulumHatasi(
                    "SQL Server kurulumu",
                    "SQL Server kurulumu gerekli .NET Framework bileşenini bulamadı veya kullanamadı." + KonuMetni(konular, cikisMesaji),
                    new[] { ".NET Framework 4.8'i kurun: https://dotnet.microsoft.com/download/dotnet-framework/net48",
                            "Windows Update ile tüm güncellemeleri yükleyin ve bilgisayarı yeniden başlatın.",
                            "Bu programı tekrar çalıştırın." }, teknik.ToString());
            }
            else if (hepsi.Contains("operating system") && (hepsi.Contains("not supported") || hepsi.Contains("unsupported")))
            {
                // Requires 'operating system' together with 'not supported' or 'unsupported'.
                sonuc = new KurulumHatasi(
                    "SQL Server kurulumu",
                    "Bu Windows sürümü SQL Server " + Surum.SqlYil + " tarafından desteklenmiyor veya gerekli güncellemeler eksik." + KonuMetni(konular, cikisMesaji),
                    new[] { "Windows Update ile tüm güncellemeleri yükleyin.",
                            "Gerekirse daha eski bir SQL Server sürümünün kurulum aracını kullanın." }, teknik.ToString());
            }
            else if (hepsi.Contains("wmi"))
            {
                // A plain substring test for 'wmi' on the lower-cased text.
                sonuc = new KurulumHatasi(
                    "SQL Server kurulumu",
                    "Windows Yönetim Araçları (WMI) servisi düzgün çalışmıyor; SQL Server kurulumu sistem bilgilerini okuyamadı." + KonuMetni(konular, cikisMesaji),
                    new[] { "Yönetici olarak Komut İstemi açıp şu komutu çalıştırın:  winmgmt /verifyrepository",
                            "Sonuç 'tutarsız' ise:  winmgmt /salvagerepository  komutunu çalıştırın.",
                            "Bilgisayarı yeniden başlatıp bu programı tekrar çalıştırın." }, teknik.ToString());
            }
            else if (hepsi.Contains("access is denied") || hepsi.Contains("0x80070005") || hepsi.Contains("privilege"))
            {
                // Any of three strings selects the access-denied report. It sits after the more
                // specific causes, so they take precedence.
                sonuc = new KurulumHatasi(
                    "SQL Server kurulumu",
                    "Kurulum sırasında bir dosyaya, kayıt defteri anahtarına veya servise erişim reddedildi. " +
                    "Genellikle antivirüs programı veya şirket güvenlik politikası buna neden olur." + KonuMetni(konular, cikisMesaji),
                    new[] {
                        "Antivirüs programını kurulum süresince geçici olarak devre dışı bırakın.",
                        instanceTemizleme,
                        "Bilgisayarı yeniden başlatıp bu programı tekrar çalıştırın.",
                        DestekNotu
                    }, teknik.ToString());
            }
            else if (hepsi.Contains("newer version") || hepsi.Contains("downgrade") ||
                     hepsi.Contains("same or later"))
            {
                // Selected by wording about a newer version, a downgrade, or 'same or later'.
                sonuc = new KurulumHatasi(
                    "SQL Server kurulumu",
                    "Bilgisayarda daha yeni sürüm bir SQL Server bileşeni kurulu olduğu için kurulum devam edemedi." + KonuMetni(konular, cikisMesaji),
                    new[] { "Bu bilgisayarda daha yeni SQL Server sürümünün kurulum aracını kullanın.",
                            "Gerekmiyorsa yeni sürüm SQL bileşenlerini Programlar ve Özellikler'den kaldırın." }, teknik.ToString());
            }
            else if (r.ExitCode == 1603 || r.ExitCode == -2147023293 || Regex.IsMatch(hepsi, @"\b1603\b|0x80070643|fatal error during installation"))
            {
                // Matched by exit code 1603, by the other listed exit code, or by word-bounded
                // 1603, 0x80070643 or 'fatal error during installation' in the text. The \b
                // boundaries stop a number such as 11603 from matching.
                sonuc = new KurulumHatasi(
                    "SQL Server kurulumu",
                    "SQL Server bileşenlerinden biri Windows Installer (MSI) tarafından kurulamadı (genel MSI hatası 1603)." + KonuMetni(konular, cikisMesaji) + "\r\n\r\n" +
                    "Genellikle bekleyen yeniden başlatma, eksik/bozuk Visual C++ veya .NET bileşeni, antivirüs müdahalesi ya da önceki yarım SQL kurulumu kalıntısı neden olur.",
                    new[] {
                        "Bilgisayarı yeniden başlatın.",
                        "Windows Update ile bekleyen tüm güncellemeleri yükleyin.",
                        "Antivirüs programını kurulum süresince geçici olarak kapatın.",
                        instanceTemizleme,
                        "Bu programı tekrar çalıştırın.",
                        "Sorun sürerse 'Microsoft Loglarını Aç' ile açılan klasördeki en yeni klasörde Detail.txt dosyasında 'error' kelimesini arayın.",
                        DestekNotu
                    }, teknik.ToString());
            }
            else
            {
                // Fallback cause text: the exit code in decimal and hex plus whatever KonuMetni
                // collected.
                string msg = "SQL Server kurulumu hata verdi (" + Kod(r.ExitCode) + ")." + KonuMetni(konular, cikisMesaji);
                // Özel desenimiz Microsoft'un açıklayıcı mesajı/yardım linkiyle örtüşmediğinde en azından Microsoft'un önerisini/yardım linkini üstte göster.
                var aksiyon = new List<string>();
                // If HataKonulari found a Next Step entry, it is listed as the first remedy.
                string onerisi = konular.FirstOrDefault(k => k.StartsWith("Microsoft'un önerisi:"));
                if (onerisi != null) aksiyon.Add(onerisi);
                string yardimLinki = konular.FirstOrDefault(k => k.StartsWith("Yardım linki:"));
                // Substring removes the 'Yardım linki:' prefix added in HataKonulari, leaving only
                // the link text after the new lead-in.
                if (yardimLinki != null) aksiyon.Add("Microsoft'un açıklaması için bağlantıyı açın: " + yardimLinki.Substring("Yardım linki:".Length).Trim());
                aksiyon.Add("Bilgisayarı yeniden başlatın ve bu programı tekrar çalıştırın.");
                aksiyon.Add("Antivirüs programını kurulum süresince geçici olarak kapatın.");
                aksiyon.Add(instanceTemizleme);
                aksiyon.Add("Ayrıntı için 'Microsoft Loglarını Aç' ile açılan klasördeki Summary.txt ve en yeni klasördeki Detail.txt dosyalarına bakın.");
                aksiyon.Add(DestekNotu);
                // The list is built dynamically here because its length depends on which Summary
                // fields were found.
                sonuc = new KurulumHatasi("SQL Server kurulumu", msg, aksiyon.ToArray(), teknik.ToString());
            }

            // Whichever branch ran, the setup log folder is attached only if it exists on disk.
            if (Directory.Exists(setupLog)) sonuc.EkLogKlasoru = setupLog;
            return sonuc;
        }

        // --------------------------------------------------------------------
        // SSMS kurulum hatası
        // --------------------------------------------------------------------
        public static KurulumHatasi Ssms(ProcessSonucu r)
        {
            // SSMS logs are looked for in the temp folder. It is named in the details and also
            // attached as EkLogKlasoru.
            string logKlasoru = Path.GetTempPath();
            string teknik = "Çıkış kodu: " + Kod(r.ExitCode) + "\r\nMicrosoft SSMS logları: " + logKlasoru +
                            " (ssms_bootstrapper*, ssms_client*, ssms_setup* ile başlayan dosyalar)\r\n--- Çıktının son satırları ---\r\n" +
                            SonSatirlar(r.Cikti, 30);

            string neden;
            string[] aksiyon;
            // The SSMS report is chosen from the exit code alone; the output is never searched,
            // and only its last 30 lines are shown. Every case assigns both neden and aksiyon
            // before break.
            switch (r.ExitCode)
            {
                // Same cause as Baslatilamadi's 740 branch. Here it is read from the installer's
                // exit code.
                case 740: // ERROR_ELEVATION_REQUIRED
                    neden = "SSMS kurulumu yönetici yetkisi istiyor ancak yetki alınamadı.";
                    aksiyon = new[] { "Programı kapatıp sağ tık > 'Yönetici olarak çalıştır' ile açın." };
                    break;
                // 1001 is reported as the installer already being busy with another operation.
                case 1001:
                    neden = "Visual Studio Installer şu anda başka bir işlem için açık. SSMS kurulumu onunla aynı anda çalışamaz.";
                    aksiyon = new[] {
                        "Açık olan 'Visual Studio Installer' penceresini kapatın (görev çubuğunu kontrol edin).",
                        "Görev Yöneticisi'nde 'setup.exe' / 'vs_installer' süreçleri varsa bitirin veya bilgisayarı yeniden başlatın.",
                        "Programı tekrar çalıştırın." };
                    break;
                // 1003 and 8006 share the 'SSMS is open' report.
                case 1003:
                case 8006:
                    neden = "SQL Server Management Studio şu anda açık olduğu için güncellenemiyor/kurulamıyor.";
                    aksiyon = new[] { "Açık olan tüm SSMS pencerelerini kapatın.", "Programı tekrar çalıştırın." };
                    break;
                // 5007 and 8010 share the system-requirements report. Its text notes that the SQL
                // Server install itself is not affected.
                case 5007:
                case 8010:
                    neden = "Bu bilgisayar SSMS'in sistem gereksinimlerini karşılamıyor " +
                            "(SSMS 22: 64 bit Windows 10 / 11 veya Windows Server 2016 ve üstü gerekir). " +
                            "SQL Server kurulumu bundan etkilenmez.";
                    aksiyon = new[] {
                        "Windows Update ile tüm güncellemeleri yükleyin.",
                        "Eski Windows'ta daha eski bir SSMS sürümünü (ör. SSMS 20) Microsoft'un sayfasından elle kurabilirsiniz: https://learn.microsoft.com/ssms/release-history",
                        "Veya veritabanını ağdaki başka bir bilgisayardaki SSMS ile yönetin." };
                    break;
                // 8004 is reported as a write failure in the SSMS install folder.
                case 8004:
                    neden = "SSMS kurulum klasörüne yazılamadı (C:\\Program Files\\Microsoft SQL Server Management Studio ...).";
                    aksiyon = new[] {
                        "C: sürücüsünde yeterli boş alan olduğundan emin olun.",
                        "Antivirüs programını geçici olarak kapatıp tekrar deneyin." };
                    break;
                // 8005 is reported as a package-verification failure.
                case 8005:
                    neden = "İndirilen SSMS paketleri doğrulanamadı; indirme bozuk olabilir veya bir proxy içeriği değiştiriyor.";
                    aksiyon = new[] { "Programı tekrar çalıştırın.", "Sorun sürerse farklı bir internet bağlantısıyla deneyin." };
                    break;
                // These three codes share one precheck report, and the actual code is embedded in
                // its text.
                case 8001:
                case 8002:
                case 8003:
                    neden = "SSMS kurulum ön kontrolü başarısız oldu (Microsoft kodu " + r.ExitCode + ").";
                    aksiyon = new[] { "Bilgisayarı yeniden başlatıp programı tekrar çalıştırın.", DestekNotu };
                    break;
                // Cancellation, code 5004 and a Ctrl+C-style process exit are all shown as an
                // interrupted install.
                case 1602: // işlem iptal edildi
                case 5004:
                case -1073741510: // STATUS_CONTROL_C_EXIT
                    neden = "SSMS kurulumu iptal edildi veya kurulum işlemi başka bir program (ör. antivirüs) tarafından sonlandırıldı.";
                    aksiyon = new[] { "Antivirüs programını geçici olarak kapatın.", "Programı tekrar çalıştırın." };
                    break;
                // Same concurrency cause as the SQL setup's 1618 branch, with shorter remedies.
                case 1618: // başka bir kurulum çalışıyor
                    neden = "Aynı anda başka bir kurulum çalışıyor (çoğunlukla Windows Update).";
                    aksiyon = new[] { "Windows Update'in bitmesini bekleyin veya bilgisayarı yeniden başlatın.", "Programı tekrar çalıştırın." };
                    break;
                // These two codes share the download-failure report. Its remedies name the hosts
                // to allow through the firewall.
                case 5003:
                case -1073720687:
                    neden = "SSMS kurulum paketleri Microsoft sunucusundan indirilemedi (bağlantı hatası).";
                    aksiyon = new[] {
                        "İnternet bağlantısını kontrol edin.",
                        "Güvenlik duvarı / proxy'nin download.visualstudio.microsoft.com ve *.vsassets.io adreslerine izin verdiğinden emin olun.",
                        "Programı tekrar çalıştırın; daha önce inen paketler tekrar indirilmez." };
                    break;
                // 5005 is reported as the installer rejecting its command-line arguments, which
                // the user cannot fix alone.
                case 5005:
                    neden = "SSMS kurulum programı komut satırı parametrelerini kabul etmedi. Microsoft kurulum programını değiştirmiş olabilir.";
                    aksiyon = new[] {
                        "Bu hatayı Nova Bilişim destek ekibine bildirin; aracın güncellenmesi gerekir.",
                        "Geçici çözüm: SSMS'i https://aka.ms/ssmsfullsetup adresinden elle kurun." };
                    break;
                // Unlisted codes show the code in decimal and hex and point to the SSMS log files.
                default:
                    neden = "SSMS kurulumu " + Kod(r.ExitCode) + " koduyla başarısız oldu. " +
                            "Ayrıntılı neden Microsoft'un SSMS log dosyalarındadır.";
                    aksiyon = new[] {
                        "Bilgisayarı yeniden başlatıp programı tekrar çalıştırın.",
                        "Antivirüs programını geçici olarak kapatıp deneyin.",
                        "'Microsoft Loglarını Aç' ile açılan klasörde en yeni 'ssms_setup' / 'dd_setup' log dosyasında 'error' kelimesini arayın.",
                        DestekNotu };
                    break;
            }
            // The object initializer attaches the temp log folder for every SSMS outcome.
            return new KurulumHatasi("SSMS kurulumu", neden, aksiyon, teknik)
            {
                EkLogKlasoru = logKlasoru
            };
        }

        // --------------------------------------------------------------------
        // Beklenmeyen genel hata
        // --------------------------------------------------------------------
        public static KurulumHatasi Beklenmeyen(string adim, Exception ex)
        {
            // Zaten sınıflandırılmış bir hata ise olduğu gibi döndür.
            if (ex is KurulumHatasi kh) return kh;

            // After the pass-through check, disk-full is tested first across the whole exception
            // chain.
            if (IcHata<IOException>(ex) is IOException io && DiskDolu(io))
                return new KurulumHatasi(adim, "Diskte yer kalmadı.", new[] {
                    "C: sürücüsünde en az 6 GB boş alan açın.",
                    "Programı tekrar çalıştırın."
                }, Detay(ex), ex);
            // Access denied is matched on the exception itself or any inner one, but the message
            // text comes from the outer exception.
            if (ex is UnauthorizedAccessException || IcHata<UnauthorizedAccessException>(ex) is UnauthorizedAccessException)
                return new KurulumHatasi(adim, "Bir dosya veya klasöre erişim reddedildi: " + ex.Message, new[] {
                    "Antivirüs programını geçici olarak kapatın veya C:\\ProgramData\\RALVANOR_SQL_Kurulum klasörünü istisnalara ekleyin.",
                    "Programın yönetici olarak çalıştığından emin olun.",
                    "Programı tekrar çalıştırın."
                }, Detay(ex), ex);

            // Final fallback for unclassified exceptions. Its remedy states that completed steps
            // are not repeated on rerun.
            return new KurulumHatasi(adim, "Beklenmeyen bir hata oluştu: " + ex.Message, new[] {
                "Programı kapatıp tekrar çalıştırın; tamamlanmış adımlar tekrar yapılmaz.",
                "Sorun sürerse bilgisayarı yeniden başlatın.",
                DestekNotu
            }, Detay(ex), ex);
        }

        // --------------------------------------------------------------------
        // Yardımcılar
        // --------------------------------------------------------------------

        // Kurulum çıktısındaki hata metnini ve Summary.txt'deki açıklayıcı alanları kullanıcıya gösterilecek
        // konular olarak toplar; tekrar edenler atlanır, Summary.txt taraması 10 konuda durur.
        private static List<string> HataKonulari(string ozet, string cikti)
        {
            // The list keeps insertion order: stdout error lines first, then Summary fields.
            // KonuMetni and the SqlKurulum fallback rely on that order.
            var sonuc = new List<string>();
            // Blank text is dropped. New text is also skipped when an existing entry already
            // contains it, ignoring case. For example, if 'Hata: disk full on C' is present, a
            // later 'disk full' is not added.
            Action<string> ekle = t =>
            {
                t = (t ?? "").Trim();
                if (t.Length == 0) return;
                if (sonuc.Any(x => x.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)) return;
                sonuc.Add(t);
            };
            // A null or empty output skips the stdout scan, and only Summary fields are collected.
            if (!string.IsNullOrEmpty(cikti))
            {
                // Setup'ın asıl hata metni: stdout'ta "The following error occurred during setup:" başlığından sonra gelir —
                // "Error result", "Result facility" gibi ham kod satırlarında durulur.
                var satirlar = cikti.Split('\n').Select(l => l.Trim()).ToArray();
                // Every occurrence of the header is processed, so several error blocks in one
                // output each add their lines.
                for (int i = 0; i < satirlar.Length; i++)
                {
                    if (satirlar[i].IndexOf("The following error occurred", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // At most the three lines after the header are read. A blank line or one of
                    // the raw code lines ends the block early.
                    for (int j = i + 1; j < satirlar.Length && j <= i + 3; j++)
                    {
                        string k = satirlar[j];
                        if (k.Length == 0 || k.StartsWith("Error result", StringComparison.OrdinalIgnoreCase) ||
                            k.StartsWith("Result facility", StringComparison.OrdinalIgnoreCase) || k.StartsWith("Result error", StringComparison.OrdinalIgnoreCase) ||
                            k.StartsWith("Please review", StringComparison.OrdinalIgnoreCase)) break;
                        // Each accepted line becomes an 'Hata:' topic, subject to the duplicate
                        // rule in ekle.
                        ekle("Hata: " + k);
                    }
                }
            }
            // When no current Summary.txt was found, only the stdout topics are returned.
            if (ozet != null)
            {
                foreach (var satir in ozet.Split('\n'))
                {
                    // Trimming also strips the trailing \r left by splitting on \n, so the $
                    // anchor in the pattern below works on Windows line endings.
                    string t = satir.Trim();
                    // Only lines that start with one of the listed keys, followed by a colon and a
                    // non-empty value, are used. The match ignores case.
                    if (Regex.Match(t, @"^(Exit message|Error description|Reason for failure|Next Step|Component name|Component error code|Error help link|Rule name|Rule description|Message)\s*:\s*(.+)$", RegexOptions.IgnoreCase) is Match m && m.Success)
                    {
                        // The key is lower-cased so the comparisons below do not depend on
                        // Summary's capitalisation.
                        string anahtar = m.Groups[1].Value.ToLowerInvariant();
                        string deger = m.Groups[2].Value.Trim();
                        // Values equal to Passed, and the boilerplate lead-in Summary uses, carry
                        // no error information and are skipped.
                        if (deger.Length == 0 || deger.Equals("Passed", StringComparison.OrdinalIgnoreCase) || deger.StartsWith("Use the following information", StringComparison.OrdinalIgnoreCase)) continue;
                        // Exit message ayrıca gösteriliyor — çiftleme.
                        if (anahtar == "exit message") continue;
                        // Each key gets its own Turkish prefix. Next Step and Error help link get
                        // the exact prefixes that KonuMetni and the SqlKurulum fallback look for;
                        // both rule keys become 'Başarısız kural:', and every other key becomes
                        // 'Hata:'.
                        ekle((anahtar == "next step" ? "Microsoft'un önerisi: " : anahtar == "error help link" ? "Yardım linki: " : anahtar == "component name" ? "Hata veren bileşen: " : anahtar == "component error code" ? "Bileşen hata kodu: " : anahtar == "rule name" || anahtar == "rule description" ? "Başarısız kural: " : "Hata: ") + deger);
                        // The cap is tested only after a matching line, against the whole list
                        // including stdout topics. If stdout already gave 10 or more, one more
                        // Summary line can still be added before the scan stops.
                        if (sonuc.Count >= 10) break;
                    }
                }
            }
            // An empty list is possible and valid; KonuMetni then falls back to a fixed note.
            return sonuc;
        }

        // Microsoft'un mesajı ve en fazla 6 hata konusu (öneri ve yardım linki hariç) kullanıcı metnine eklenir.
        private static string KonuMetni(List<string> konular, string cikisMesaji)
        {
            // Builds the text appended to a cause sentence: a blank-line gap, the exit message,
            // then bulleted topics.
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(cikisMesaji)) sb.Append("\r\n\r\nMicrosoft'un mesajı: " + cikisMesaji);
            // Help-link and advice topics are left out here because the fallback branch lists them
            // as remedies. At most six of the remaining topics are shown.
            foreach (var k in konular.Where(k => !k.StartsWith("Yardım linki:") && !k.StartsWith("Microsoft'un önerisi:")).Take(6))
                sb.Append("\r\n•  " + k);
            // When both the exit message and the topics are empty, a fixed note points to the
            // output lines in the details instead.
            if (sb.Length == 0) sb.Append("\r\n\r\nMicrosoft kurulum programı ayrıntılı bir mesaj bırakmadı; teknik detaydaki çıktı satırlarına bakın.");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the last 15 error-like lines of the instance ERRORLOG, prefixed by its path.
        /// Failure is reported as text and never thrown, so the startup branch can append the
        /// result unconditionally.
        /// </summary>
        private static string ErrorlogSatirlari(string programFiles, string instance)
        {
            // The folder name joins Surum.SqlInstanceKlasoru, a dot and the instance name, under
            // Program Files.
            string errorLog = Path.Combine(programFiles, "Microsoft SQL Server", Surum.SqlInstanceKlasoru + "." + instance, "MSSQL", "Log", "ERRORLOG");
            try
            {
                // A missing log returns a note with the expected path, so the details show where
                // it was looked for.
                if (!File.Exists(errorLog)) return "(ERRORLOG bulunamadı: " + errorLog + ")";
                string icerik;
                // Sharing ReadWrite and Delete lets the file be opened while another process holds
                // it open for writing.
                using (var fs = new FileStream(errorLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) // servis çalışırken kilitli olabilir
                using (var sr = new StreamReader(fs, Encoding.UTF8, true))
                    icerik = sr.ReadToEnd();
                // Keeps only lines containing error, misaligned, failed, cannot or unable in any
                // case. SqlKurulum searches these same lines for misaligned.
                var satirlar = icerik.Split('\n').Select(l => l.TrimEnd('\r')).Where(l =>
                    Regex.IsMatch(l, "error|misaligned|failed|cannot|unable", RegexOptions.IgnoreCase)).ToArray();
                // Skip keeps the tail. With 40 matching lines it skips 25 and returns the last 15;
                // with 8 it skips none.
                return errorLog + "\r\n" + string.Join("\r\n", satirlar.Skip(Math.Max(0, satirlar.Length - 15)).ToArray());
            }
            catch (Exception ex)
            {
                // Any exception while reading becomes a note carrying its message.
                return "(ERRORLOG okunamadı: " + ex.Message + ")";
            }
        }

        /// <summary>
        /// Returns the trimmed value of the first 'name : value' line in the Summary text, or an
        /// empty string when ozet is null or no line matches.
        /// </summary>
        private static string Alan(string ozet, string ad)
        {
            if (ozet == null) return "";
            // Multiline mode anchors each line. The lazy capture plus \s*$ drops trailing spaces
            // and the \r of Windows line endings, and Regex.Escape makes a name with special
            // characters match literally.
            var m = Regex.Match(ozet, @"^\s*" + Regex.Escape(ad) + @"\s*:\s*(.+?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// Returns the last adet lines of the text, or a placeholder when it is null or empty.
        /// </summary>
        private static string SonSatirlar(string metin, int adet)
        {
            if (string.IsNullOrEmpty(metin)) return "(çıktı yok)";
            var satirlar = metin.Split('\n');
            // For example, 100 lines with adet 40 skip 60. A trailing newline produces an empty
            // last element, which counts as one of the lines kept.
            return string.Join("\n", satirlar.Skip(Math.Max(0, satirlar.Length - adet)).ToArray());
        }

        /// <summary>
        /// Reports the free space on the drive holding the folder, as text for the details. Any
        /// error, such as a path without a root, yields an empty string.
        /// </summary>
        private static string BosAlan(string klasor)
        {
            try
            {
                var sur = new DriveInfo(Path.GetPathRoot(klasor));
                // Bytes are divided by 1024 three times. For example, 6442450944 bytes gives 6.0,
                // written with the current culture's decimal separator.
                return "Boş alan (" + sur.Name + "): " + (sur.AvailableFreeSpace / 1024.0 / 1024 / 1024).ToString("0.0") + " GB";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Formats an exit code in decimal and as eight hex digits, so a negative code shows its
        /// full bit pattern: -1 becomes '-1 (0xFFFFFFFF)' and 1603 becomes '1603 (0x00000643)'.
        /// </summary>
        private static string Kod(int kod)
        {
            return kod + " (0x" + kod.ToString("X8") + ")";
        }

        private static bool DiskDolu(IOException io)
        {
            // The low 16 bits of the HResult hold the Win32 code that is compared below.
            int kod = io.HResult & 0xFFFF;
            return kod == 112 || kod == 39; // ERROR_DISK_FULL, ERROR_HANDLE_DISK_FULL
        }

        /// <summary>
        /// Walks the exception and its inner exceptions and returns the first one of type T.
        /// Returns null for a null input or when none matches.
        /// </summary>
        private static T IcHata<T>(Exception ex) where T : Exception
        {
            // The exception itself is tested first, so callers that also test ex directly get the
            // same answer.
            while (ex != null) { if (ex is T t) return t; ex = ex.InnerException; }
            return null;
        }

        /// <summary>
        /// Full exception text, including type, message, stack and inner exceptions, or an empty
        /// string for null.
        /// </summary>
        private static string Detay(Exception ex) { return ex != null ? ex.ToString() : ""; }
    }
}
