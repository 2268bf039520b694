/*
 * Windows'un user32.dll'i yerine geçen yer tutucu (Linux'ta Mono altında, X11 üzerinde).
 * Mono, DllImport("user32.dll") için LD_LIBRARY_PATH'teki libuser32.so'yu yükler.
 * Yalnızca programın çağırdığı girişler vardır:
 *   SendInput: her olayı kabul eder ve standart hataya bir satır yazar.
 *   MapVirtualKey: harfler, rakamlar ve boşluk için sanal tuş <-> tarama kodu / karakter.
 *   GetKeyState: Shift, Ctrl, Alt (sağ Alt / AltGr dahil) ve Windows tuşları için X sunucusundaki
 *     klavyenin o anki durumu (XQueryKeymap); basılıysa yüksek bit dolu. Diğer tuşlar "basılı değil".
 *   FlashWindow, ReleaseCapture, SendMessage: düz başarı.
 *   AddClipboardFormatListener / RemoveClipboardFormatListener: X11 CLIPBOARD seçiminin sahibi
 *     değiştikçe (XFixes) dinleyen pencereye WM_CLIPBOARDUPDATE (0x031D) gönderir. Mono'nun
 *     WinForms'u (XplatUIX11), tipi "_SWF_PostMessageAtom" olan ClientMessage'ı kuyruğa atılmış
 *     ileti olarak okur: data.l[0] = hwnd, l[1] = ileti, l[2] = wParam, l[3] = lParam.
 *     Mono'da bir Control.Handle, pencerenin X11 kimliğidir; olay doğrudan ona gönderilir.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/Xfixes.h>

/* ---------- SendInput ---------- */

/* Windows'un 64 bit INPUT yerleşimi: birleşim 8 bayta hizalıdır, INPUT 40 bayt tutar. */
typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } FAREGIRDISI;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } TUSGIRDISI;
typedef struct { uint32_t type; union { FAREGIRDISI mi; TUSGIRDISI ki; } u; } GIRDI;

unsigned int SendInput(unsigned int n, const GIRDI *girdiler, int boyut)
{
    /* Windows yanlış yapı boyutunda hiçbir olayı eklemez. */
    if (boyut != (int)sizeof(GIRDI) || girdiler == NULL) return 0;
    for (unsigned int i = 0; i < n; i++) {
        const GIRDI *g = &girdiler[i];
        if (g->type == 0)
            fprintf(stderr, "SendInput fare dx=%d dy=%d bayrak=0x%04X veri=%d\n",
                    g->u.mi.dx, g->u.mi.dy, g->u.mi.dwFlags, (int32_t)g->u.mi.mouseData);
        else if (g->type == 1)
            fprintf(stderr, "SendInput klavye vk=0x%02X scan=0x%04X bayrak=0x%X\n",
                    g->u.ki.wVk, g->u.ki.wScan, g->u.ki.dwFlags);
        else
            fprintf(stderr, "SendInput donanim tur=%u\n", g->type);
    }
    return n;
}

/* ---------- MapVirtualKey, GetKeyState ---------- */

/* Sanal tuş -> tarama kodu (küme 1): harfler, rakamlar, boşluk; diğerleri 0. */
static unsigned int TaramaKodu(unsigned int vk)
{
    static const unsigned char harfler[26] = {
        0x1E, 0x30, 0x2E, 0x20, 0x12, 0x21, 0x22, 0x23, 0x17, 0x24, 0x25, 0x26, 0x32, /* A-M */
        0x31, 0x18, 0x19, 0x10, 0x13, 0x1F, 0x14, 0x16, 0x2F, 0x11, 0x2D, 0x15, 0x2C, /* N-Z */
    };
    if (vk >= 'A' && vk <= 'Z') return harfler[vk - 'A'];
    if (vk >= '1' && vk <= '9') return 0x02 + (vk - '1');
    if (vk == '0') return 0x0B;
    if (vk == ' ') return 0x39;
    return 0;
}

unsigned int MapVirtualKey(unsigned int kod, unsigned int tur)
{
    switch (tur) {
    case 0: /* MAPVK_VK_TO_VSC */
        return TaramaKodu(kod);
    case 1: /* MAPVK_VSC_TO_VK */
    case 3: /* MAPVK_VSC_TO_VK_EX */
        if (kod == 0) return 0;
        for (unsigned int vk = ' '; vk <= 'Z'; vk++)
            if (TaramaKodu(vk) == kod) return vk;
        return 0;
    case 2: /* MAPVK_VK_TO_CHAR: harfler büyük harf döner */
        return TaramaKodu(kod) != 0 ? kod : 0;
    default:
        return 0;
    }
}

static pthread_mutex_t tusKilidi = PTHREAD_MUTEX_INITIALIZER;
static Display *tusEkrani;  /* GetKeyState'in kendi X bağlantısı */

/* Sanal tuşun X'teki karşılıkları (en çok üç keysym; 0 biter). */
static void Karsiliklar(int vk, KeySym ks[3])
{
    ks[0] = ks[1] = ks[2] = 0;
    switch (vk) {
    case 0x10: ks[0] = XK_Shift_L; ks[1] = XK_Shift_R; break;            /* VK_SHIFT */
    case 0x11: ks[0] = XK_Control_L; ks[1] = XK_Control_R; break;        /* VK_CONTROL */
    case 0x12: ks[0] = XK_Alt_L; ks[1] = XK_Alt_R; ks[2] = XK_ISO_Level3_Shift; break; /* VK_MENU */
    case 0xA5: ks[0] = XK_Alt_R; ks[1] = XK_ISO_Level3_Shift; break;     /* VK_RMENU (AltGr) */
    case 0x5B: ks[0] = XK_Super_L; break;                                /* VK_LWIN */
    case 0x5C: ks[0] = XK_Super_R; break;                                /* VK_RWIN */
    }
}

short GetKeyState(int vk)
{
    KeySym ks[3];
    Karsiliklar(vk, ks);
    if (ks[0] == 0) return 0;
    short sonuc = 0;
    pthread_mutex_lock(&tusKilidi);
    if (tusEkrani == NULL) tusEkrani = XOpenDisplay(NULL);
    if (tusEkrani != NULL) {
        char tuslar[32];
        XQueryKeymap(tusEkrani, tuslar);
        for (int i = 0; i < 3 && ks[i] != 0; i++) {
            KeyCode kod = XKeysymToKeycode(tusEkrani, ks[i]);
            if (kod != 0 && (tuslar[kod / 8] & (1 << (kod % 8)))) sonuc = (short)0x8000;
        }
    }
    pthread_mutex_unlock(&tusKilidi);
    return sonuc;
}

/* ---------- düz başarılar ---------- */

int FlashWindow(intptr_t h, int ters) { (void)h; (void)ters; return 1; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(intptr_t h, int ileti, int w, int l) { (void)h; (void)ileti; (void)w; (void)l; return 0; }

/* ---------- pano dinleyicileri ---------- */

#define EN_FAZLA_DINLEYICI 64
#define WM_CLIPBOARDUPDATE 0x031D

static pthread_mutex_t kilit = PTHREAD_MUTEX_INITIALIZER;
static unsigned long dinleyiciler[EN_FAZLA_DINLEYICI];
static int dinleyiciSayisi;
static Display *ekran;      /* izleyicinin kendi X bağlantısı */
static int xfixesOlayTabani;

static void *Izle(void *arg)
{
    (void)arg;
    Atom iletiAtomu = XInternAtom(ekran, "_SWF_PostMessageAtom", False);
    for (;;) {
        XEvent olay;
        XNextEvent(ekran, &olay);
        if (olay.type != xfixesOlayTabani + XFixesSelectionNotify) continue;
        pthread_mutex_lock(&kilit);
        for (int i = 0; i < dinleyiciSayisi; i++) {
            XEvent ileti;
            memset(&ileti, 0, sizeof ileti);
            ileti.xclient.type = ClientMessage;
            ileti.xclient.window = dinleyiciler[i];
            ileti.xclient.message_type = iletiAtomu;
            ileti.xclient.format = 32;
            ileti.xclient.data.l[0] = (long)dinleyiciler[i];
            ileti.xclient.data.l[1] = WM_CLIPBOARDUPDATE;
            XSendEvent(ekran, dinleyiciler[i], False, NoEventMask, &ileti);
        }
        /* Kilit tutulurken sunucu gönderimleri işlesin: Remove döndükten sonra yok edilen
           pencereye olay gitmez. */
        XSync(ekran, False);
        pthread_mutex_unlock(&kilit);
    }
    return NULL;
}

/* İzleyiciyi ilk çağrıda kurar; X ya da XFixes yoksa 0 döner. Kilit altında çağrılır. */
static int IzleyiciyiKur(void)
{
    if (ekran != NULL) return 1;
    Display *d = XOpenDisplay(NULL);
    if (d == NULL) return 0;
    int hataTabani;
    if (!XFixesQueryExtension(d, &xfixesOlayTabani, &hataTabani)) { XCloseDisplay(d); return 0; }
    XFixesSelectSelectionInput(d, DefaultRootWindow(d), XInternAtom(d, "CLIPBOARD", False),
                               XFixesSetSelectionOwnerNotifyMask);
    XFlush(d);
    ekran = d;
    pthread_t is;
    if (pthread_create(&is, NULL, Izle, NULL) != 0) { ekran = NULL; XCloseDisplay(d); return 0; }
    pthread_detach(is);
    return 1;
}

int AddClipboardFormatListener(intptr_t h)
{
    pthread_mutex_lock(&kilit);
    int sonuc = h != 0 && dinleyiciSayisi < EN_FAZLA_DINLEYICI;
    if (sonuc) {
        IzleyiciyiKur(); /* X olmasa da çağrı Windows'taki gibi başarılı sayılır. */
        dinleyiciler[dinleyiciSayisi++] = (unsigned long)h;
    }
    pthread_mutex_unlock(&kilit);
    return sonuc;
}

int RemoveClipboardFormatListener(intptr_t h)
{
    pthread_mutex_lock(&kilit);
    int sonuc = 0;
    for (int i = 0; i < dinleyiciSayisi; i++) {
        if (dinleyiciler[i] != (unsigned long)h) continue;
        dinleyiciler[i] = dinleyiciler[--dinleyiciSayisi];
        sonuc = 1;
        break;
    }
    pthread_mutex_unlock(&kilit);
    return sonuc;
}
