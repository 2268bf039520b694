/*
 * Forwards TCP connections through a message channel that carries typed envelopes, with one
 * instance acting both as the side that listens on loopback and as the side that connects to the
 * target. Ac opens a loopback listener, and each accepted client becomes a numbered Baglanti. A
 * TunelAc request goes out for it, and the connection starts only after a successful TunelSonuc
 * answer. On the receiving side, Isle dispatches incoming envelopes: TunelAc leads to a
 * permission-checked connect to the target, and TunelVeri, TunelOnay and TunelKapat go to the
 * Baglanti with the matching number. Data flows in TunelVeri envelopes under a per-connection byte
 * window, which TunelOnay acknowledgements reopen.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using ObnoVan.Ortak.Protokol;

namespace ObnoVan.Ortak.Tunel;

/// <summary>Kurulmuş bir tünel — durum penceresi için.</summary>
public sealed record TunelTanimi(int YerelPort, string HedefSunucu, int HedefPort)
{
    /// <summary>
    /// Joins host and port, so "localhost" with 8080 gives "localhost:8080"; used in user messages
    /// and in the HedefeBaglanildi text.
    /// </summary>
    public string HedefMetni => $"{HedefSunucu}:{HedefPort}";
}

/// <summary>Tünelin anlık durumu (etkin bağlantı, iki yöne toplam bayt).</summary>
public sealed record TunelDurumu(TunelTanimi Tanim, int EtkinBaglanti, long Gelen, long Giden);

/// <summary>
/// Tünelin anlaşılır bir dille anlatılan engeli: kullanıcıya doğrudan gösterilecek bir cümle taşır.
/// </summary>
public sealed class TunelHatasi : Exception
{
    public TunelHatasi(string ileti) : base(ileti) { }
}

/// <summary>
/// Port yönlendirme tünelinin bir ucu: ziyaretçi tarafında dinleyiciler yerel loopback'te açılır;
/// oraya gelen her bağlantı, karşı taraftaki belirlenmiş hedefe zarflar halinde aktarılır.
/// Karşı taraf hedefe kendi soketiyle bağlanır.
///
/// Çok bağlantılı çoğullama: her bağlantının kendi numarası ve bayt penceresi vardır.
/// Gönderen, alıcı onayladıkça pencere içinde yeni veri yollar;
/// böylece yoğun veri akıtan bir bağlantı diğerlerini boğmaz.
/// </summary>
public
sealed
class TunelUcu : IDisposable
{

        /// <summary>Bağlantı başına onay beklenebilecek en çok bayt: 1 MB.</summary>
        public
    const
        int
        Pencere
            =
            1 << 20,
        /// <summary>Bir zarfın içerik boyutu (parça).</summary>
        ParcaBoyutu
            =
            32768,
        /// <summary>Aynı anda izin verilen en çok bağlantı.</summary>
        EnFazlaBaglanti
            =
            64
            ;
        /// <summary>
        /// The requesting side waits this long for a TunelSonuc answer; the target side uses two
        /// seconds less for its own connect attempt.
        /// </summary>
        public
    static
        readonly
        TimeSpan
        BaglanmaSuresi
            =
            TimeSpan.FromSeconds
            (12)
            ;

        /// <summary>
        /// One loopback listener together with the live counters shown in the status list; Iptal is
        /// linked to the owner's _bitti, so disposing the owner also cancels it.
        /// </summary>
        private
    sealed
    class
        Dinleyici
        ( TunelTanimi tanim,  TcpListener soket,  CancellationTokenSource iptal )
    {
            public
        TunelTanimi
            Tanim
        { get; }=tanim;
        public TcpListener Soket { get; } = soket;
        public CancellationTokenSource Iptal { get; } = iptal;
        /// <summary>
        /// Counts Baglanti objects created for this listener: incremented in the Baglanti
        /// constructor and decremented in its Kapat. Connections still waiting for TunelSonuc are
        /// included.
        /// </summary>
        public int Etkin;
        public long Gelen, Giden;
        /// <summary>
        /// Interlocked.Read keeps the 64-bit byte totals from being read half-updated on 32-bit
        /// platforms.
        /// </summary>
        public TunelDurumu Durum => new( Tanim, Volatile.Read( ref Etkin ), Interlocked.Read( ref Gelen ),
                                         Interlocked.Read( ref Giden ) );

        /// <summary>
        /// Each step has its own try, so a failing Cancel still lets the listener stop; stopping it
        /// also makes the pending accept in KabulEtAsync fail and end its loop.
        /// </summary>
        public void Durdur()
        {
            try
            {
                Iptal.Cancel();
            }
            catch
            {
            }
            try
            {
                Soket.Stop();
            }
            catch
            {
            }
        }
    }

        /// <summary>Kullanıcıya gösterilecek bildirim (metin, hata mı). Rastgele iş parçacığından çağrılır.</summary>
        public
    event
        Action < string, bool
        >
    Bildirim;

    /// <summary>
    /// Sends one envelope of the given type. It is shared by every connection; failures thrown from
    /// it end the data and acknowledgement loops, which then close their connection.
    /// </summary>
    private readonly Func < byte, byte[], Task >_gonder;
        /// <summary>
        /// Consulted on the target side before connecting and again after the connection is made.
        /// </summary>
        private readonly Func < bool >
    _izinVar;
        public event Action < string >
    HedefeBaglanildi;
        /// <summary>
        /// Holds both locally accepted and target-side connections under their 4-byte number; its
        /// Count is what the 64-connection limit is measured against.
        /// </summary>
        private readonly ConcurrentDictionary < uint, Baglanti
        >
    _baglantilar
        =
        new () ;
        /// <summary>
        /// Requests sent with TunelAc that still wait for TunelSonuc; the value is null on success
        /// or the failure text.
        /// </summary>
        private
    readonly
        ConcurrentDictionary < uint ,
        TaskCompletionSource < string ? >> _bekleyenler = new();
    private readonly List < Dinleyici
    >
_dinleyiciler
        = [];
        private
    readonly
        CancellationTokenSource
        _bitti
            =
            new () ;
        /// <summary>
        /// _sonNo supplies numbers for locally accepted connections; _baglaniyor counts target
        /// connects still in progress so they count toward the limit before they are registered.
        /// </summary>
        private
    int _sonNo
    ,
    _baglaniyor;

    public TunelUcu ( Func < byte ,   byte [] ,  Task > gonder,  Func <bool>  izinVar )
    {
        _gonder=gonder;
        _izinVar=izinVar;
    }

    /// <summary>Açık tünellerin anlık durumu.</summary>
    public IReadOnlyList < TunelDurumu >
Tuneller
{
    get
    {
        // Returns a copied snapshot under the lock, so callers can enumerate it while tunnels are
        // opened or closed.
        lock (_dinleyiciler)
            return _dinleyiciler.Select(d => d.Durum)
                                .ToList();
    }
}

    /// <summary>
    /// Verilen hedefe bu bilgisayarın yerel bir bağlantı noktasından tünel açar; 0 girilirse boş bir nokta kendiliğinden seçilir.
    /// Hata olursa kullanıcıya doğrudan gösterilebilecek bir cümleyle <see cref="TunelHatasi"/> atar.
    /// </summary>
    public
    TunelTanimi Ac(int yerelPort,
        string hedefSunucu,
        int hedefPort)
    {
        // A null host becomes empty, which HedefHatasi then reports as a missing address.
        hedefSunucu=(hedefSunucu??"").Trim();
        var hata=HedefHatasi(hedefSunucu,hedefPort);
        if (hata !=null)


            {
                    throw new TunelHatasi(hata);
                }

        // Port 0 passes this check and lets the system pick a free port.
        if (yerelPort<0||yerelPort>65535)


            {
                    throw new TunelHatasi("Yerel bağlantı noktası 1 ile 65535 arasında olmalı.");
                }

        TcpListener
        soket
    =
new  TcpListener(IPAddress.Loopback,
                                       yerelPort);
        try
        {
            soket.Start();
        }

        catch (SocketException x) when (x.SocketErrorCode ==
                                                           SocketError.AddressAlreadyInUse)
        {
            throw new TunelHatasi(
                $"Bu bilgisayarda {yerelPort} numaralı bağlantı noktası kullanımda; başka bir numara seçin.");
        }
        catch (SocketException x) when (x.SocketErrorCode ==
                                                           SocketError.AccessDenied)
        {
            throw new TunelHatasi($"{yerelPort} numaralı bağlantı noktası açılamadı (Windows izin vermedi); başka bir numara seçin.");
        }

        // Reads the port actually bound, so a request for 0 is recorded with the real number that
        // Kapat and the status list use.
        var tanim = new TunelTanimi(((IPEndPoint)soket.LocalEndpoint).Port, hedefSunucu, hedefPort);
    var d=new  Dinleyici(tanim,
                             soket,
                             CancellationTokenSource.CreateLinkedTokenSource(_bitti.Token));
        lock (_dinleyiciler)_dinleyiciler.Add(d);
        // The accept loop runs unawaited; it ends when the listener is stopped or its token is
        // cancelled.
        _ = KabulEtAsync(d);
        return
tanim;
}

    /// <summary>Tüneli kapatır: dinleyici durur, bütün bağlantıları kesilir.</summary>
    public
    void Kapat(int yerelPort)
    {
        Dinleyici?
    d;
    lock (_dinleyiciler)
    {
// Only the first listener with that port is removed; with none, the call does nothing.
d= _dinleyiciler.FirstOrDefault(x => x.Tanim.YerelPort == yerelPort);
if (d != null)

        _dinleyiciler.Remove(d);
    }

    if (d is null)

return;

d.Durdur();
        // Only locally accepted connections carry a listener, so target-side connections are never
        // matched here. Kapat(true) tells the other side about each one.
        foreach ( var b in _baglantilar.Values.Where(b => ReferenceEquals(b.Dinleyici, d)))


        {
                b.Kapat(true);
            }
    }

    /// <summary>Hedef girişini denetler; sorun varsa kullanıcıya gösterilecek cümleyi, yoksa null döner.</summary>
    public
    static
string? HedefHatasi(string sunucu, int port)
    {
        if (string.IsNullOrWhiteSpace(sunucu))
            return "Hedef adresi yazın (karşı bilgisayarın kendisi için: localhost)." ;
        // 253 is the longest DNS name; whitespace and '/' are rejected, so a URL or a pasted
        // phrase does not pass as a host.
        if (sunucu.Length > 253 || sunucu.Any(char.IsWhiteSpace) || sunucu.Contains('/'))


            {
                    return "Hedef adresi geçersiz. Örnek: localhost, 192.168.1.10 ya da sunucu.firma.local";
                }

        if (port<1||
    port>65535)
            return
"Hedef bağlantı noktası 1 ile 65535 arasında olmalı." ;
        return null;
    }

    private async Task KabulEtAsync(Dinleyici d)
    {
        while (!d.Iptal.IsCancellationRequested)
        {
            TcpClient?
 yeni;
            try
            {
                yeni = await d.Soket.AcceptTcpClientAsync();
            }
            catch
            {
                // Accept fails once Durdur stops the socket, which is the normal way this loop
                // ends.
                break;
            }

            // Not awaited, so each client negotiates on its own while accepting continues.
            _= YerelIstemciAsync(d,  yeni );
        }
    }

    /// <summary>Yerel bağlantı için karşı taraftan tünel açılmasını ister; yanıt olumluysa aktarımı başlatır.</summary>
    private
    async Task YerelIstemciAsync(Dinleyici d, TcpClient istemci)
    {
        // Pending requests are registered as connections too, so requests still waiting for an
        // answer also take up slots out of the 64.
        if (_baglantilar.Count>=EnFazlaBaglanti)
        {
            Bildirim?.Invoke($"Tünel {d.Tanim.YerelPort}: aynı anda çok fazla bağlantı (en çok {EnFazlaBaglanti}).",true);
            istemci.Dispose();
            return;
        }

        // Interlocked makes numbers unique across concurrent accepts; the number is sent in every
        // envelope of this connection.
        var
        no
    =
(uint)Interlocked.Increment( ref _sonNo );
        var tcs = new TaskCompletionSource<string?
    >

(TaskCreationOptions.RunContinuationsAsynchronously);
        _bekleyenler[no]=tcs;
        // Registered before the request goes out, so TunelVeri that follows the success answer at once
        // (a service that speaks first) finds the connection; it waits in the queue until Baslat.
        var b = new Baglanti(this, no, istemci, d);
        _baglantilar[no]=b;
        string?
    hata;
        try
        {
            await _gonder(OturumTurleri.TunelAc,
                          AcYaz(no,
                                d.Tanim.HedefPort,
                                d.Tanim.HedefSunucu));
            // Ends on the answer, on the timeout (TimeoutException), or on listener cancellation,
            // which falls to the generic catch.
            hata=await tcs.Task.WaitAsync(BaglanmaSuresi,d.Iptal.Token);
        }
        catch (TimeoutException)
        {
            hata="Karşı taraf tünel isteğine yanıt vermedi.";
        }
        catch
        {
            hata="Tünel isteği gönderilemedi.";
        }
        finally
        {
            // Removed in every case, so a TunelSonuc arriving after a timeout finds no entry and
            // is ignored.
            _bekleyenler.TryRemove(no,out _);
        }

        if (hata!=null)
    {
        Bildirim?.Invoke($"Tünel {d.Tanim.YerelPort} → {d.Tanim.HedefMetni}: {hata}",

true);
        // No TunelKapat is sent here; the other side either answered with failure or never
        // confirmed a connection.
        b.Kapat(false);
        return;
    }

        b.Baslat();
    }


    /// <summary>Karşıdan gelen tünel isteğini denetler ve izin varsa hedefe bağlanır.</summary>
    private async Task HedefeBaglanAsync(uint no, int port, string sunucu)
    {
        var hedef = $"{sunucu}:{port}";
        // Checked first, so a side without permission answers without validating or connecting.
        if (!_izinVar())
        {
            await SonucGonder(no,"Karşı taraf tünel izni vermedi. İsterse oturum çubuğundaki İzinler'den açabilir.");
            return;
        }

        var
    hata
=
        HedefHatasi(sunucu ,  port );
        if (hata!=null)
    {
        await SonucGonder(no,
hata);
        return;
    }

    // Rejects a number already in use on this instance instead of replacing the existing
    // connection.
    if (_baglantilar.ContainsKey(no))
    {
            await SonucGonder(no, "Aynı numarayla ikinci tünel bağlantısı.");
            return;
        }

        // Increment returns the count including this request. With 60 registered connections and 4
        // connects already running, 5 + 60 = 65 > 64 is refused; with 63 registered and none
        // running, 1 + 63 = 64 is allowed.
        if (Interlocked.Increment( ref _baglaniyor) + _baglantilar.Count > EnFazlaBaglanti)
        {
            Interlocked.Decrement( ref _baglaniyor);
            await SonucGonder(no,$"Aynı anda çok fazla tünel bağlantısı (en çok {EnFazlaBaglanti}).");
            return;
        }

        try
        {
            await HedefeBaglanIcAsync(no,
                                      port,
                                      sunucu,
                                      hedef);
        }

        finally
        {
            // Decremented after the connection is registered or has failed, so at no point is it
            // counted in neither place.
            Interlocked.Decrement(ref _baglaniyor);

        }
    }

    /// <summary>Hedefe TCP bağlantısını kurar ve sonucu karşı tarafa bildirir.</summary>
    private
    async Task HedefeBaglanIcAsync(uint no,
        int port,
        string sunucu,
        string hedef)
    {
        TcpClient ist = new TcpClient();
            try
        {
            using var
            zaman=CancellationTokenSource.CreateLinkedTokenSource(_bitti.Token);
                // 12 − 2 = 10 seconds, which leaves time for the failure answer to reach the
                // requester before its 12-second wait runs out; _bitti also cancels it.
                zaman.CancelAfter(BaglanmaSuresi - TimeSpan.FromSeconds(2) );
                await  ist.ConnectAsync( sunucu, port, zaman.Token );
            }
        catch (Exception e)
        {
            ist.Dispose();
            // Maps the common socket errors to short user-facing reasons; anything else becomes a
            // generic "bağlanılamadı".
            var
                h = e is OperationCanceledException ? "zaman aşımı" :
                e is SocketException {SocketErrorCode:SocketError.ConnectionRefused} ? "bağlantı reddedildi; o numarada çalışan bir hizmet yok" :
                e is SocketException {SocketErrorCode : SocketError.HostNotFound or SocketError.NoData} ? "adres bulunamadı" :
                e is SocketException {SocketErrorCode : SocketError.NetworkUnreachable or SocketError.HostUnreachable}? "adrese ulaşılamıyor" : "bağlanılamadı";
            await  SonucGonder(no, $"Karşı bilgisayar {hedef} adresine bağlanamadı ({h})." );
            return;
        }

        // Permission may have been withdrawn while connecting, so it is checked again before any
        // data can flow.
        if (!_izinVar() ) {
            ist.Dispose();
            await SonucGonder( no, "Karşı taraf tünel izni vermedi." );
            return;
        }

        var
    b=new  Baglanti(this,
                                    no,
                                    ist,
                                    null);
        // Registered before the success answer goes out, so TunelVeri sent right after that answer
        // finds the connection.
        _baglantilar[no]=b;
        await SonucGonder(no,null);
        HedefeBaglanildi?.Invoke(hedef);
        b.Baslat();
    }

    private
    Task SonucGonder(uint no, string? hata)
    {
        // Answer layout: 4-byte big-endian number, one flag byte (1 for success, 0 for failure),
        // then the UTF-8 failure text, which is empty on success.
        var hataBayt=Encoding.UTF8.GetBytes( hata ?? "" );
        var veri=new byte[5 + hataBayt.Length];
        BinaryPrimitives.WriteUInt32BigEndian( veri, no );
        veri[4]= hata == null ? (byte)1 : (byte)0;
        hataBayt.CopyTo( veri,5);
        return GuvenliGonder(OturumTurleri.TunelSonuc, veri );
    }

    /// <summary>Bütün bağlantıları keser ve karşı tarafa bildirir.</summary>
    public
    void HepsiniKes()
    {
        // Each connection removes itself from the dictionary while this loop runs;
        // ConcurrentDictionary enumeration tolerates that.
        foreach ( var b in _baglantilar.Values)

        b.Kapat(true);
    }

    /// <summary>Çoğullanmış tünel zarfını işler. Tünele özel değilse false döner.</summary>
    public
    bool Isle(byte tur, byte[] icerik)
    {
        // Relies on the tunnel types being consecutive values from TunelAc to TunelOnay in
        // OturumTurleri. Anything outside that range is left for other handlers.
        if (tur <OturumTurleri.TunelAc || tur>OturumTurleri.TunelOnay)
        {
                return false;
            }

            // Every tunnel type starts with the 4-byte number; shorter envelopes are dropped but
            // still reported as handled.
            if (icerik.Length<4)
        {
            return true;
        }

        uint no=BinaryPrimitives.ReadUInt32BigEndian( icerik );
        switch (tur)
        {
            case OturumTurleri.TunelAc:
                if (icerik.Length>=6)

            {
                        var port=BinaryPrimitives.ReadUInt16BigEndian( icerik.AsSpan(4) );
                        // Reads at most 253 bytes of the host name, the same limit that
                        // HedefHatasi applies.
                        var sunucu=Encoding.UTF8.GetString( icerik, 6, Math.Min(icerik.Length - 6, 253) );
                        _=HedefeBaglanAsync(no,port,sunucu);
                    }

            break;
case OturumTurleri.TunelSonuc:
                // Length > 4 guarantees the flag byte exists; answers for numbers no longer
                // waiting are ignored.
                if (icerik.Length > 4 && _bekleyenler.TryGetValue( no, out var tcs))
                {
                    tcs.TrySetResult(icerik[4] == 1 ? null : Encoding.UTF8.GetString(icerik, 5, icerik.Length - 5));
                }
                break;
            case OturumTurleri.TunelVeri:
                if (_baglantilar.TryGetValue(no,out var b))


                {
                        // The slice after the number refers to the envelope's own array, so the
                        // payload is not copied again.
                        b.Geldi( icerik.AsMemory(4) );
                    }

                break;
            case OturumTurleri.TunelOnay:
                if (icerik.Length>=8&&_baglantilar.TryGetValue(no,out var o))

                {
                        // Bytes 4–7 carry how many bytes the other side has written to its socket.
                        o.Onaylandi(BinaryPrimitives.ReadInt32BigEndian( icerik.AsSpan(4) ) );
                    }

                break;
            case OturumTurleri.TunelKapat:
                // Marks the remote close and ends the write queue; YazAsync then drains what is
                // left and closes without answering.
                if (_baglantilar.TryGetValue(no,out var k))

                    k.KarsiKapatti();
                break;
        }

        return
true;
    }

    /// <summary>Tünel açma isteğinin içeriğini yazar: numara, hedef port ve hedef adı.</summary>
    internal
    static
    byte[] AcYaz(uint no, int port, string sunucu)
    {
        // Request layout: 4-byte number, 2-byte big-endian port, then the UTF-8 host name; Isle's
        // TunelAc case reads the same offsets.
        var ad = Encoding.UTF8.GetBytes( sunucu );
        var veri = new byte[6 + ad.Length];
        BinaryPrimitives.WriteUInt32BigEndian(veri,no);
        BinaryPrimitives.WriteUInt16BigEndian( veri.AsSpan(4), (ushort)port );
        ad.CopyTo( veri,6);
        return veri;
    }

    /// <summary>Gönderir; gönderim hatalarını yutar.</summary>
    private
    async Task GuvenliGonder(byte tur, byte[] icerik)
    {
        try
        {
            await _gonder(tur,
                          icerik);
        }
        catch
        {
        }
    }

    public
    void Dispose()
    {
        // Cancelling _bitti first also cancels every linked listener token, connection token and
        // pending target connect.
        _bitti.Cancel();
        lock (_dinleyiciler)
        {
            foreach ( var h in _dinleyiciler)
                h.Durdur();
            _dinleyiciler.Clear();
        }

        // Closes without TunelKapat, since the session itself is ending.
        foreach ( var k in _baglantilar.Values)

            k.Kapat(false);
        foreach (var i in _bekleyenler.Values)
        {
            // Completes requests still waiting, so YerelIstemciAsync reports a failure instead of
            // waiting out the timeout.
            i.TrySetResult("Oturum bitti.");
        }
    }

    /// <summary>Tek bir tünel bağlantısı — her iki yönün aktarımı.</summary>
    private
    sealed
    class Baglanti
    {
        /// <summary>
        /// One forwarded TCP connection. OkuAsync sends socket data out, YazAsync writes incoming
        /// data in, and Kapat tears everything down once.
        /// </summary>
        private readonly TunelUcu _sahip;
        private readonly uint _no;
        private readonly TcpClient _istemci;

        public Dinleyici? Dinleyici { get; }

        /// <summary>Gönderilmiş, henüz onayı gelmemiş bayt.</summary>
        private long _yolda;

        private int _kapandi;
        /// <summary>
        /// Bytes accepted by Geldi but not yet written to the socket; it guards against a sender
        /// that ignores the window.
        /// </summary>
        private long _kuyrukta;
        private int  _karsiKapatti;

        /// <summary>
        /// A single reader (YazAsync) keeps incoming payloads in arrival order; data that comes
        /// before Baslat simply waits here.
        /// </summary>
        private
        readonly
            Channel < ReadOnlyMemory < byte > >_gelen
                =
                Channel.CreateUnbounded < ReadOnlyMemory < byte >>(new UnboundedChannelOptions
                    {SingleReader = true});

        /// <summary>
        /// Signalled by Onaylandi to wake OkuAsync when it is blocked on a full window.
        /// </summary>
        private
        readonly
            SemaphoreSlim  _pencereAcildi = new(0 );
        private
        readonly
            NetworkStream _akis;
        private readonly CancellationTokenSource _iptal;

        public Baglanti(TunelUcu sahip, uint no, TcpClient istemci, Dinleyici? dinleyici)
        {
            _sahip = sahip;
            _no = no;
            _istemci = istemci;
            _istemci.NoDelay = true;
            _akis = istemci.GetStream();
            Dinleyici = dinleyici;
            // Linked to the owner's _bitti, so disposing the owner ends both loops.
            _iptal = CancellationTokenSource.CreateLinkedTokenSource(sahip._bitti.Token);
            if (dinleyici != null)
                Interlocked.Increment(ref dinleyici.Etkin);
        }

        /// <summary>
        /// Both loops run unawaited; either one ending calls Kapat, which cancels the other.
        /// </summary>
        public void Baslat()
        {
            _ = OkuAsync();
            _ = YazAsync();
        }

    /// <summary>Yerel soketten okunanı pencere izin verdikçe karşı tarafa gönderir.</summary>
    private
    async Task OkuAsync()
    {
        var
            tampon=new byte[ParcaBoyutu];
        try
        {
            while (true)
            {
                int okunan=await _akis.ReadAsync(tampon,_iptal.Token);
                if (okunan==0)
                {
                    break;
                }

                // Waits until the new chunk fits: with 1,040,000 bytes unacknowledged, a
                // 32,768-byte read gives 1,072,768 > 1,048,576, so it blocks until
                // acknowledgements bring the total down.
                while (Interlocked.Read( ref _yolda) + okunan > Pencere)
                    await _pencereAcildi.WaitAsync(_iptal.Token);
                Interlocked.Add(ref _yolda, okunan );
                var zarf = new byte[4 + okunan] ;
                BinaryPrimitives.WriteUInt32BigEndian(zarf,_no);
                    Buffer.BlockCopy(tampon,
                                     0,
                                     zarf,
                                     4,
                                     okunan);
                // A send failure leaves the loop through the catch and closes the connection with
                // notification.
                await _sahip._gonder(OturumTurleri.TunelVeri,
                                    zarf);
                if (Dinleyici!=null)

                Interlocked.Add(ref Dinleyici.Giden,okunan);
            }
        }

        catch
        {
        }

        // End of stream, a read error and cancellation all close the whole connection here;
        // TunelKapat is skipped if the other side closed first.
        Kapat(true);
    }

    /// <summary>Karşıdan gelen veri → yerel soket; her parça yerele yazıldıktan sonra onaylanır (pencere açılışı).</summary>
    private
    async Task YazAsync()
    {
        var
            bitti = false;
        try
        {
            await foreach (var
            veri in _gelen.Reader.ReadAllAsync(_iptal.Token))
            {
                // The acknowledgement goes out only after the bytes reach the local socket, so the
                // sender's window reflects what was actually written.
                await _akis.WriteAsync(veri,_iptal.Token);
                Interlocked.Add(ref _kuyrukta,-veri.Length);
                if (Dinleyici!=null)

                Interlocked.Add(ref Dinleyici.Gelen,veri.Length);
                var onay = new byte[8] ;
                BinaryPrimitives.WriteUInt32BigEndian(onay,_no);
                BinaryPrimitives.WriteInt32BigEndian( onay.AsSpan(4), veri.Length );
                await _sahip._gonder(OturumTurleri.TunelOnay,
                                    onay);
            }

            // Reached only when the channel was completed normally, by KarsiKapatti or Kapat.
            bitti = true;
        }

        catch
        {
        }

            // A normal drain closes without notification; a write failure or cancellation asks
            // Kapat to tell the other side.
            Kapat(!bitti);
    }

    public
    void Geldi(ReadOnlyMemory < byte >
        veri)
    {
        // Closes if more than 2 MB waits unwritten; for example, 2,080,000 queued plus a
        // 32,768-byte chunk gives 2,112,768 > 2,097,152.
        if (Interlocked.Add(ref _kuyrukta, veri.Length) > Pencere * 2)

            Kapat(true);
else _gelen.Writer.TryWrite(veri);
    }

    /// <summary>Karşı taraf n baytı yazdığını onayladı; pencere açılır.</summary>
    public
    void Onaylandi(int n)
    {
        Interlocked.Add(ref _yolda,-n);
        // Adds at most one pending signal; OkuAsync rechecks the window in its loop after every
        // wake-up.
        if (_pencereAcildi.CurrentCount==0)

        _pencereAcildi.Release();
    }

    /// <summary>Karşı taraf bağlantıyı kapattı.</summary>
    public
    void KarsiKapatti()
    {
        // Recorded before the queue is completed, so the Kapat that follows skips sending a close
        // notice back.
        Volatile.Write(ref _karsiKapatti, 1);
        _gelen.Writer.TryComplete();
    }

    public
    void Kapat(bool karsiyaBildir)
    {
        // Only the first caller runs the teardown; later calls from the other loop or from the
        // owner return here.
        if (Interlocked.Exchange(ref _kapandi, 1) == 1)

        return;
// Removed first, so envelopes for this number arriving during teardown are ignored.
_sahip._baglantilar.TryRemove(_no,out _);
if (karsiyaBildir && Volatile.Read(ref _karsiKapatti) == 0)
        {
            var
                c = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian( c, _no );
            _ = _sahip.GuvenliGonder(OturumTurleri.TunelKapat, c);
        }

        _gelen.Writer.TryComplete();
        try
        {
            _iptal.Cancel();
        }
        catch
        {
        }
        // Disposed after Cancel, so loops still awaiting with this token have already been
        // signalled.
        _iptal.Dispose();

        try
        {
            _istemci.Dispose();
        }
        catch
        {
        }

        if (Dinleyici!=null)

        Interlocked.Decrement(ref Dinleyici.Etkin);
    }
}
}
