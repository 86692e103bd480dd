/*
 * Keeps the process-wide interface language and turns Turkish interface text into German on
 * request. Set stores the choice in one static field, reduced to exactly "tr" or "de". Code and
 * Culture read that field, and T looks the given Turkish text up in a fixed ordinal dictionary
 * only when the code is "de", otherwise handing the text back unchanged. Because T reads the field
 * at call time, Set has to run before text is fetched: strings already passed through T keep the
 * language they were translated into. ApplyEnglishOnly writes T's result back into the variable it
 * is given, and Track pairs a numeric id with a name.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Threading;

namespace LanleTra
{
    /// <summary>
    /// All state is the single static code field, so every caller in the process shares one
    /// language. No instance exists, and nothing here notifies callers when the language changes,
    /// so text already shown is not updated by Set.
    /// </summary>
    public static class L
    {
        /// <summary>
        /// Starts as "tr", so T returns its input untouched until Set("de") runs. Only Set writes
        /// this field, and Set stores nothing but "tr" or "de", so a single comparison against "de"
        /// fully decides the language everywhere in this class.
        /// </summary>
        private static string code = "tr";
        /// <summary>
        /// Keys are the Turkish texts exactly as they are passed to T, compared ordinally: case,
        /// the dotted İ, leading symbols such as ▶ or ★, the single ellipsis character and leading
        /// or trailing spaces must all match, so "Kaydet " does not find "Kaydet". Some keys are
        /// fragments, such as "Sunucu yanıt vermedi (HTTP ", that are translated on their own
        /// before a number is joined in; the joined text, such as "Panel yanıt vermedi (HTTP
        /// 404).", is no key. Several keys may share one German value, but a repeated key makes the
        /// initializer's Add throw, which fails the type's initialization on first use of L.
        /// </summary>
        private static readonly Dictionary<string, string> German = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "SİNEMA VİTRİNİ", "FILM-HIGHLIGHTS" }, { "Filmleriniz burada", "Ihre Filmwelt" },
            { "▶ Hemen izle", "▶ Jetzt ansehen" }, { "ⓘ Detay", "ⓘ Details" }, { "▷ Fragman izle", "▷ Trailer ansehen" },
            { "Önceki film", "Vorheriger Film" }, { "Sonraki film", "Nächster Film" }, { "Geçişleri sürdür", "Filmwechsel fortsetzen" },
            { "Geçişleri duraklat", "Filmwechsel pausieren" }, { "Henüz film bulunamadı.", "Noch keine Filme vorhanden." },
            { "Film ayrıntılarını keşfedin ve izlemeye başlayın.", "Entdecken Sie die Filmdetails und starten Sie die Wiedergabe." },
            { "Fragman tarayıcıda açılır.", "Der Trailer öffnet sich im Browser." },
            { "Bu film için fragman bağlantısı yok.", "Für diesen Film ist kein Trailer verfügbar." },
            { "Film bilgileri yükleniyor…", "Filminformationen werden geladen…" },
            { "Bilgiler alınamadı. Detay ile tekrar deneyin.", "Informationen nicht verfügbar. Über Details erneut versuchen." },
            { "Film vitrinini görmek için yayın hesabınızla giriş yapın.", "Melden Sie sich an, um Ihre Film-Highlights zu sehen." },
            { "Film vitrini yüklenemedi. Yenile ile tekrar deneyin.", "Film-Highlights konnten nicht geladen werden. Bitte aktualisieren." },
            { "Kanalları hızlı aç", "Sender schneller öffnen" },
            { "Yayın sık takılıyorsa bu seçeneği kapatıp Kaydet'e basın.", "Bei häufigem Stocken ausschalten und auf Speichern klicken." },
            { "Yayın sunucusu bağlantıyı reddetti (HTTP ", "Der Stream-Server hat die Verbindung abgelehnt (HTTP " },
            { "). Aynı kanalın başka uygulamada açıldığını ve hesap bilgilerini kontrol edin.", "). Prüfen Sie die Zugangsdaten und denselben Sender in einer anderen App." },
            { "Yayın başlamadan bağlantı kapandı. Kanal veya sunucu yanıt vermiyor.", "Die Verbindung wurde vor Wiedergabestart geschlossen. Sender oder Server antwortet nicht." },
            { "ⓘ Bilgi (I)", "ⓘ Info (I)" }, { "YAYIN BİLGİSİ", "STREAM-INFORMATIONEN" }, { "Yayın bilgisi bekleniyor…", "Stream-Informationen werden geladen…" },
            { "Ekran yenileme: ", "Bildschirmfrequenz: " }, { "Çözünürlük: ", "Auflösung: " }, { "En / boy oranı: ", "Seitenverhältnis: " },
            { "Video bit hızı: ", "Video-Bitrate: " }, { "Veri hızı (toplam): ", "Datenrate (gesamt): " }, { "Ses: ", "Audio: " },
            { "Örnekleme: ", "Abtastrate: " }, { "Kanallar: ", "Kanäle: " }, { "Ses bit hızı: ", "Audio-Bitrate: " },
            { "Piksel / PCM biçimi: bildirilmedi", "Pixel-/PCM-Format: nicht verfügbar" }, { "Gösterilen / kayıp kare: ", "Angezeigte / verlorene Frames: " },
            { "Şimdi: ", "Jetzt: " }, { "Sonra: ", "Danach: " }, { "Program: ", "Programm: " }, { "Program bilgisi yok", "Keine Programminformationen" },
            { "EPG yükleniyor…", "EPG wird geladen…" }, { "EPG alınamadı", "EPG nicht verfügbar" }, { "Favori kaydedilemedi. Lütfen yeniden deneyin.", "Der Favorit konnte nicht gespeichert werden. Bitte versuchen Sie es erneut." },
            { "İletişim ve destek", "Kontakt und Support" }, { "Yardım için bize ulaşabilirsiniz.", "Bei Fragen sind wir für Sie da." }, { "Bilgiler tamamlanınca otomatik giriş yapılır.", "Nach der Eingabe werden Sie automatisch angemeldet." },
            { "Bilgiler tamamlandı; otomatik bağlanılıyor…", "Daten eingegeben; automatische Anmeldung…" }, { "Giriş kaydedilemedi. Lütfen yeniden deneyin.", "Die Anmeldung konnte nicht gespeichert werden. Bitte versuchen Sie es erneut." },
            { "Canlı kanal listesi yenilenemedi. Yenile düğmesiyle tekrar deneyin.", "Die Senderliste konnte nicht aktualisiert werden. Bitte klicken Sie auf Aktualisieren." },
            { "Spor", "Sport" }, { "Belgesel", "Dokumentationen" }, { "Çocuk", "Kinder" }, { "Tüm canlı kanallar", "Alle Live-Sender" },
            { "Bu kategoride kanal bulunamadı. Tüm canlı kanalları açabilirsiniz.", "In dieser Kategorie wurden keine Sender gefunden. Sie können alle Live-Sender öffnen." },
            { "Canlı kanalları keşfet", "Live-Sender entdecken" }, { "Sinema keyfini yaşa", "Filme genießen" }, { "Yeni hikâyeler keşfet", "Neue Geschichten entdecken" },
            { "Son eklenen filmler", "Zuletzt hinzugefügte Filme" }, { "Son eklenen diziler", "Zuletzt hinzugefügte Serien" }, { "Son izlenenler", "Zuletzt angesehen" },
            { "Film: ", "Film: " }, { "Dizi: ", "Serie: " }, { "Kanal: ", "Sender: " }, { "▶ Filme devam et", "▶ Film fortsetzen" }, { "▶ Diziye devam et", "▶ Serie fortsetzen" },
            { "▶ Son kanalı aç", "▶ Letzten Sender öffnen" }, { "▶ Son izlenen film", "▶ Zuletzt gesehener Film" }, { "▶ Son izlenen dizi", "▶ Zuletzt gesehene Serie" },
            { "▶ Son izlenen kanal", "▶ Zuletzt gesehener Sender" }, { "↓ Son eklenenler", "↓ Neu hinzugefügt" }, { "Tümünü gör", "Alle anzeigen" },
            { "Son eklenen içerikleri görmek için yayın hesabınızla giriş yapın.", "Melden Sie sich mit Ihrem TV-Konto an, um die neuesten Inhalte zu sehen." },
            { "Son eklenenler yükleniyor…", "Neue Inhalte werden geladen…" }, { "Henüz içerik bulunamadı.", "Noch keine Inhalte verfügbar." }, { "Son eklenenler yüklenemedi.", "Neue Inhalte konnten nicht geladen werden." },
            { "Tekrar dene", "Erneut versuchen" }, { "Sunucu tarih bilgisi göndermedi; sunucu sırası gösteriliyor.", "Der Server liefert keine Datumsangaben. Es wird die Serverreihenfolge angezeigt." },
            { "Görünüm", "Ansicht" }, { "▦ Kareler", "▦ Kacheln" }, { "☰ Liste", "☰ Liste" }, { "Görünüm kaydedilemedi. Lütfen yeniden deneyin.", "Die Ansicht konnte nicht gespeichert werden. Bitte versuchen Sie es erneut." },
            { "Bağlantıyı aç: ", "Link öffnen: " }, { "Bağlantı açılamadı. Bağlantıyı tarayıcınızda açmayı deneyin.", "Der Link konnte nicht geöffnet werden. Öffnen Sie ihn in Ihrem Browser." },
            { "Ana sayfa", "Startseite" }, { "Ayarlar", "Einstellungen" }, { "Hesaptan çık", "Abmelden" }, { "↻ Yenile", "↻ Aktualisieren" },
            { "← Geri", "← Zurück" }, { "Sunucu / Hesap", "Server / Konto" }, { "Dil", "Sprache" }, { "AYARLAR", "EINSTELLUNGEN" }, { "İYİ SEYİRLER", "VIEL SPASS BEIM ANSEHEN" },
            { "Canlı TV", "Live TV" }, { "Filmler", "Filme" }, { "Diziler", "Serien" }, { "CANLI TV", "LIVE TV" }, { "FİLMLER", "FILME" }, { "DİZİLER", "SERIEN" },
            { "TÜM İÇERİKLER", "ALLE INHALTE" }, { "⌕  Tüm içeriklerde ara", "⌕  Alle Inhalte durchsuchen" }, { "★  Favoriler", "★  Favoriten" }, { "★ Favoriler", "★ Favoriten" },
            { "★ Favoriden çıkar", "★ Aus Favoriten entfernen" }, { "☆ Favoriye ekle", "☆ Zu Favoriten hinzufügen" }, { "  •  Hesap bitişi: ", "  •  Konto gültig bis: " },
            { " içerik  •  ", " Inhalte  •  " }, { "Canlı TV, film ve dizilere erişmek için yayın hesabınızla giriş yapın.", "Melden Sie sich mit Ihrem TV-Konto an, um Live TV, Filme und Serien anzusehen." },
            { "LanleTra Grup: ", "LanleTra Gruppe: " }, { "Telegram grubunu aç", "Telegram-Gruppe öffnen" },
            { "Grup bağlantısı açılamadı. Bağlantıyı tarayıcınızda açmayı deneyin.", "Der Gruppenlink konnte nicht geöffnet werden. Öffnen Sie ihn in Ihrem Browser." },
            { "LANLETRA'ye hoş geldiniz", "Willkommen bei LANLETRA" }, { "Sunucunuzu seçin ve yayın hesabınızla giriş yapın.", "Wählen Sie Ihren Server und melden Sie sich mit Ihrem TV-Konto an." },
            { "Kullanıcı adınızı ve şifrenizi girin; sunucunuz otomatik bulunur.", "Geben Sie Benutzername und Passwort ein. Ihr Server wird automatisch gefunden." },
            { "Sunucu", "Server" }, { "Yayın kullanıcı adı", "TV-Benutzername" }, { "Yayın şifresi", "TV-Passwort" }, { "Bu bilgisayarda hatırla", "Auf diesem Computer merken" },
            { "+ KULLANICI EKLE", "+ BENUTZER HINZUFÜGEN" }, { "Kayıtlı kullanıcılar", "Gespeicherte Benutzer" }, { "Hesabını seçerek bağlantı kur.", "Wählen Sie ein Konto aus, um sich anzumelden." },
            { "Henüz kayıtlı kullanıcı yok.", "Noch keine Benutzer gespeichert." }, { "Bağlanmak için seç", "Zum Verbinden auswählen" }, { "Sil", "Entfernen" }, { "Kayıtlı kullanıcı silinemedi. Lütfen yeniden deneyin.", "Gespeicherter Benutzer konnte nicht entfernt werden. Bitte versuchen Sie es erneut." },
            { "Sunucular yükleniyor…", "Server werden geladen…" }, { "BAĞLAN", "ANMELDEN" }, { "Sunucu listesini yenile", "Serverliste aktualisieren" },
            { "Cihaz kimliği: ", "Geräte-ID: " }, { "Kullanıcı adı ve şifreyi doldurun.", "Geben Sie Benutzername und Passwort ein." },
            { "Bilgileri girdikten sonra BAĞLAN düğmesine basın.", "Geben Sie Ihre Daten ein und klicken Sie dann auf ANMELDEN." },
            { "Kullanıcı kaydedildi. Giriş için BAĞLAN'a basın.", "Benutzer gespeichert. Klicken Sie zum Anmelden auf ANMELDEN." }, { "Bağlanıyor…", "Verbindung wird hergestellt…" },
            { "Sunucunuz aranıyor…", "Ihr Server wird gesucht…" }, { "Panel yanıt vermedi; son kaydedilen sunucular gösteriliyor.", "Das Panel antwortet nicht. Die zuletzt gespeicherten Server werden angezeigt." },
            { "Panel yanıt vermedi; son kaydedilen sunucular kullanılıyor.", "Das Panel antwortet nicht. Die zuletzt gespeicherten Server werden verwendet." },
            { "Panelde kullanılabilir sunucu bulunamadı.", "Im Panel wurden keine verfügbaren Server gefunden." },
            { "LANLETRA • Windows  |  Cihaz: ", "LANLETRA • Windows  |  Gerät: " }, { "Canlı yayın formatı", "Live-TV-Format" }, { "Ses seviyesi", "Lautstärke" }, { "Kaydet", "Speichern" },
            { "F11: pencereyi büyüt • Oynatıcıda F: tam ekran\nBoşluk: duraklat • Ok tuşları: 10 saniye sar • Esc: geri", "F11: Fenster maximieren • Im Player F: Vollbild\nLeertaste: Pause • Pfeiltasten: 10 Sekunden springen • Esc: Zurück" },
            { "Dil seçimi kaydedilemedi. Lütfen yeniden deneyin.", "Die Sprache konnte nicht gespeichert werden. Bitte versuchen Sie es erneut." },
            { "Sezon", "Staffel" }, { ". Sezon", ". Staffel" }, { "Puan: ", "Bewertung: " }, { "Tümü", "Alle" }, { "Kategoriler", "Kategorien" },
            { "İsim ile ara", "Nach Namen suchen" }, { "İçerik ara", "Inhalte suchen" }, { "← Önceki", "← Zurück" }, { "Sonraki →", "Weiter →" }, { "Yükleniyor…", "Wird geladen…" },
            { "İçerikler yükleniyor…", "Inhalte werden geladen…" }, { "Liste yüklenemedi. Yenile düğmesiyle tekrar deneyin.", "Die Liste konnte nicht geladen werden. Klicken Sie auf Aktualisieren." },
            { "Bu görünümde içerik bulunamadı.", "In dieser Ansicht wurden keine Inhalte gefunden." }, { "Bilgiler yükleniyor…", "Informationen werden geladen…" }, { "▶ Şimdi izle", "▶ Jetzt ansehen" },
            { "Bu dizi için bölüm bulunamadı.", "Für diese Serie wurden keine Folgen gefunden." }, { "Film bilgisi bulunamadı.", "Keine Filminformationen verfügbar." },
            { "Bu kanal için yayın akışı bulunamadı.", "Für diesen Sender ist kein Programm verfügbar." }, { "Bölümler yüklenemedi. Kapatıp tekrar deneyin.", "Die Folgen konnten nicht geladen werden. Schließen Sie das Fenster und versuchen Sie es erneut." },
            { "Ayrıntılar alınamadı. Şimdi izle ile yayını açabilirsiniz.", "Details konnten nicht geladen werden. Mit Jetzt ansehen können Sie die Wiedergabe starten." },
            { "Oturum kapatıldı; hatırlanan giriş kaydı diske yazılamadı.", "Sie wurden abgemeldet. Die gespeicherten Zugangsdaten konnten auf dem Datenträger nicht aktualisiert werden." },
            { "Panel ve listeler yenileniyor…", "Panel und Listen werden aktualisiert…" }, { "İşlem tamamlanamadı. Uygulamayı yeniden açıp tekrar deneyin.", "Der Vorgang konnte nicht abgeschlossen werden. Starten Sie die App neu und versuchen Sie es erneut." },
            { "LANLETRA başlatılamadı. Dosyaları tekrar çıkarıp deneyin.\n", "LANLETRA konnte nicht gestartet werden. Entpacken Sie die Dateien erneut.\n" },
            { "Sunucu yanıtı gecikti. Bağlantınızı kontrol edip yeniden deneyin.", "Der Server antwortet zu langsam. Prüfen Sie Ihre Verbindung und versuchen Sie es erneut." },
            { "Bağlantı kurulamadı. İnternetinizi ve sunucu bilgilerini kontrol edin.", "Keine Verbindung möglich. Prüfen Sie Ihre Internetverbindung und Serverdaten." },
            { "← Listeye dön", "← Zur Liste" }, { "Yayın açılıyor…", "Stream wird geöffnet…" }, { "← Önceki kanal", "← Vorheriger Sender" },
            { "Sonraki kanal →", "Nächster Sender →" }, { "Duraklat", "Pause" }, { "Devam et", "Fortsetzen" }, { "−10 sn", "−10 Sek." }, { "+10 sn", "+10 Sek." },
            { "Yeniden aç", "Erneut öffnen" }, { "Tam ekran (F)", "Vollbild (F)" }, { "Ses", "Lautstärke" }, { "Ses dili", "Audiosprache" }, { "Altyazı", "Untertitel" },
            { "Kapalı", "Aus" }, { " • CANLI", " • LIVE" }, { "Oynatılıyor", "Wiedergabe läuft" }, { "Duraklatıldı", "Pausiert" }, { "Bu yayında altyazı yok", "Keine Untertitel verfügbar" },
            { "Ses bilgisi bekleniyor", "Audioinformationen werden geladen" }, { "Oynatıcı açılamadı. VLC klasörünün uygulamanın yanında olduğundan emin olun.", "Der Player konnte nicht geöffnet werden. Der VLC-Ordner muss sich im App-Ordner befinden." },
            { "Yayın açılamadı. Hesabınızı veya bağlantınızı kontrol edin.", "Der Stream konnte nicht geöffnet werden. Prüfen Sie Ihr Konto und Ihre Verbindung." },
            { "Yayın yüklenemedi. Yeniden açmayı deneyin veya yayın formatını değiştirin.", "Der Stream konnte nicht geladen werden. Öffnen Sie ihn erneut oder ändern Sie das Streamformat." },
            { "Oynatma tamamlandı.", "Wiedergabe beendet." }, { "Sunucudan yayın bekleniyor. Bağlantınızı kontrol edin.", "Warten auf den Stream. Prüfen Sie Ihre Verbindung." },
            { "Video motoru başlatılamadı.", "Die Videowiedergabe konnte nicht initialisiert werden." }, { "Oynatıcı başlatılamadı.", "Der Player konnte nicht gestartet werden." },
            { "Yayın açılamadı.", "Der Stream konnte nicht geöffnet werden." }, { "Yayın başlatılamadı.", "Der Stream konnte nicht gestartet werden." },
            { "Oynatıcı başlatılamadı. VLC klasörünü kontrol edin.", "Der Player konnte nicht gestartet werden. Prüfen Sie den VLC-Ordner." },
            { "Oynatıcı işlemi tamamlanamadı. Yeniden açmayı deneyin.", "Der Player-Vorgang konnte nicht abgeschlossen werden. Versuchen Sie, den Stream erneut zu öffnen." },
            { "Sunucu adresi geçersiz.", "Die Serveradresse ist ungültig." }, { "Panel yanıtı geçersiz.", "Die Panel-Antwort ist ungültig." },
            { "Panel yanıtı çözülemedi.", "Die Panel-Antwort konnte nicht gelesen werden." }, { "Sunucu yanıt vermedi (HTTP ", "Der Server antwortet nicht (HTTP " },
            { "Sunucudan geçerli liste alınamadı.", "Vom Server wurde keine gültige Liste empfangen." }, { "Panel listesi geçersiz.", "Die Panel-Liste ist ungültig." },
            { "Panel yanıt vermedi (HTTP ", "Das Panel antwortet nicht (HTTP " }, { "Yayın kullanıcı adı veya şifresi kabul edilmedi.", "TV-Benutzername oder Passwort wurden nicht akzeptiert." },
            { "Yayın hesabı aktif değil: ", "Das TV-Konto ist nicht aktiv: " }, { "Sınırsız", "Unbegrenzt" }, { "Kategori ", "Kategorie " }, { "Bölüm ", "Folge " }
        };

        /// <summary>
        /// Returns the stored code for callers that branch on the language; it is "tr" unless Set
        /// was last given exactly "de".
        /// </summary>
        public static string Code => code;
        /// <summary>
        /// Maps "de" to de-DE and every other code to tr-TR, so number and date formatting follows
        /// the same choice as T. GetCultureInfo returns a cached read-only culture, so callers
        /// cannot change its settings. Under tr-TR, case changes that use this culture follow
        /// Turkish rules; for example, upper-casing "i" gives "İ", not "I".
        /// </summary>
        public static System.Globalization.CultureInfo Culture =>
            System.Globalization.CultureInfo.GetCultureInfo(Code == "de" ? "de-DE" : "tr-TR");
        /// <summary>
        /// The check is an exact, case-sensitive string comparison: "de" is kept, while "DE",
        /// "de-DE", "" and null all fall back to "tr". An unknown code therefore switches the app
        /// to Turkish instead of failing.
        /// </summary>
        public static void Set(string value) => code = value == "de" ? "de" : "tr";
        /// <summary>
        /// Returns the German entry only when all three checks pass: the code is "de", text is not
        /// null, and the dictionary holds text exactly. The null check comes before the lookup
        /// because Dictionary.TryGetValue throws ArgumentNullException for a null key, so null
        /// comes back as null. In every other case the input is returned as is, so text with no
        /// entry shows in Turkish even in German mode. Example: after Set("de"), T("Kaydet") gives
        /// "Speichern" and T("kaydet") gives "kaydet"; after Set("tr"), T("Kaydet") gives "Kaydet"
        /// without any lookup.
        /// </summary>
        public static string T(string text) => Code == "de" && text != null && German.TryGetValue(text, out string value) ? value : text;
        /// <summary>
        /// A message that comes in one language only is shown in the chosen one where the dictionary
        /// holds it.
        /// </summary>
        public static void ApplyEnglishOnly(ref string text) => text = T(text);
    }
    /// <summary>
    /// A plain holder whose ToString returns Name, so a WPF list or combo box that shows items
    /// through ToString shows the name. A null Name makes ToString return null. Id and Name are
    /// public mutable fields with no checks.
    /// </summary>
    public class Track { public int Id; public string Name; public override string ToString() => Name; }
}
