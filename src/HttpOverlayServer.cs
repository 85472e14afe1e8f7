/*
 * Serves two browser overlays from a local HTTP listener: a now-playing card fed by the current
 * Spotify state and a bingo board fed by Core.BingoManager. Start opens the listener and runs an
 * accept loop on a background task, and each accepted request is routed by path in HandleAsync,
 * which writes either one of the two embedded pages or a JSON snapshot. The pages poll their JSON
 * endpoints on timers, so state changes reach the overlay only through those polls. Stop cancels
 * the loop's token and stops the listener, and Start can run again afterwards.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Text;
using System.Text.Json;

using Core;
public sealed class HttpOverlayServer : IDisposable
{
    /// <summary>
    /// Now-playing page: it fetches /nowplaying every 5 seconds and hides the card unless status is
    /// "ok". Between fetches, progressLoop advances the bar on every animation frame by adding the
    /// wall time since the last fetch while playing, clamped to the duration. For example,
    /// progress_ms 60000 followed by 2 seconds of playback shows 1:02.
    /// </summary>
    const string OverlayHtml = @"<!doctype html>
<html>
<head>
<meta charset='utf-8' />
<meta name='viewport' content='width=device-width,initial-scale=1' />
<style>
  html,body{margin:0;padding:0;background:transparent;color:#fff;font-family:Inter,system-ui,-apple-system,Segoe UI,Roboto,sans-serif}
  .wrap{
    display:flex;gap:14px;align-items:center;padding:12px 16px;border-radius:18px;
    background:rgba(0,0,0,0.90);backdrop-filter:blur(8px);-webkit-backdrop-filter:blur(8px);
    border:1px solid rgba(255,255,255,0.10); box-shadow:0 8px 24px rgba(0,0,0,0.45);
    opacity:1; transition:opacity .35s ease, filter .35s ease;
  }
  .hidden{ opacity:0; filter:blur(2px); pointer-events:none; }
  .cover{width:60px;height:60px;border-radius:10px;object-fit:cover;box-shadow:0 4px 14px rgba(0,0,0,0.5)}
  .meta{display:flex;flex-direction:column;min-width:420px;max-width:640px}
  .title{font-weight:800;font-size:20px;line-height:1.2;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;
         text-shadow:0 2px 8px rgba(0,0,0,.6), 0 0 1px rgba(0,0,0,.8)}
  .artist{opacity:.95;font-size:14.5px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;text-shadow:0 1px 6px rgba(0,0,0,.6)}
  .bar{position:relative;height:5px;border-radius:999px;background:rgba(255,255,255,.22);margin-top:16px;overflow:hidden}
  .time{position:absolute; left:0; right:0; bottom:15px; margin-bottom:4px; font-size:12.5px; opacity:.95; text-align:center;
        text-shadow:0 1px 6px rgba(0,0,0,.6)}
  .fill{height:100%;width:0%;background:rgba(255,255,255,.92);transition:width .35s ease}
  .badge{font-size:12.5px;font-weight:700;margin-left:auto;padding:4px 8px;border-radius:999px;background:rgba(255,255,255,.14);text-shadow:0 1px 6px rgba(0,0,0,.6)}
  .idle{opacity:.88}
</style>
</head>
<body>
  <div id='app' class='wrap hidden'>
    <img id='cover' class='cover' src='' alt='' />
    <div class='meta'>
      <div class='title' id='title'>–</div>
      <div class='artist' id='artist'>–</div>
        <div class='time'><span id='elapsed'>--:--</span>/<span id='total'>--:--</span></div>
      <div class='bar'>
        <div class='fill' id='fill'></div>
      </div>
    </div>
    <div class='badge' id='badge'>Paused</div>
  </div>
<script>
const title = document.getElementById('title');
const artist = document.getElementById('artist');
const cover = document.getElementById('cover');
const badge = document.getElementById('badge');
const app = document.getElementById('app');
const fill = document.getElementById('fill');
const elapsed = document.getElementById('elapsed');
const total = document.getElementById('total');

let lastDuration=0,lastProgress=0,lastTs=Date.now(),playing=false;

function fmt(ms){
  if(!ms || ms<0) return '--:--';
  let s = Math.floor(ms/1000);
  const m = Math.floor(s/60); s = s%60;
  return m + ':' + String(s).padStart(2,'0');
}

async function tick(){
  try{
    const r = await fetch('/nowplaying',{cache:'no-store'});
    const j = await r.json();

    if(j.status!=='ok'){ // nichts abgespielt / Fehler -> Overlay ausblenden
      app.classList.add('hidden');
      title.textContent=''; artist.textContent=''; cover.src='';
      badge.textContent=''; fill.style.width='0%';
      elapsed.textContent='--:--'; total.textContent='--:--';
      return;
    }

    // Wir haben einen Track -> Overlay einblenden (auch wenn pausiert)
    app.classList.remove('hidden');

    title.textContent = j.track || 'Unknown track';
    artist.textContent = j.artists || '';
    cover.src = j.cover || '';
    playing = !!j.isPlaying;
    app.classList.toggle('idle', !playing);
    badge.textContent = playing ? 'Live' : 'Paused';

    lastDuration = j.duration_ms || 0;
    lastProgress = j.progress_ms || 0;
    lastTs = Date.now();

    total.textContent = fmt(lastDuration);
    elapsed.textContent = fmt(lastProgress);
  }catch(e){
    // Bei Fehler auch ausblenden
    app.classList.add('hidden');
  }
}

function progressLoop(){
  if(lastDuration>0){
    let prog = lastProgress + (playing ? (Date.now()-lastTs) : 0);
    if (prog > lastDuration) prog = lastDuration;
    if (prog < 0) prog = 0;
    const pct = Math.max(0, Math.min(100, (prog/lastDuration)*100));
    fill.style.width = pct + '%';
    elapsed.textContent = fmt(prog);
  } else {
    fill.style.width='0%';
  }
  requestAnimationFrame(progressLoop);
}

tick(); setInterval(tick, 5000); progressLoop();
</script>
</body>
</html>";

    /// <summary>
    /// Bingo page: it fetches /bingo-state every 800 ms. render accepts either {items, done} or the
    /// {cells:[{text,check}], rows, cols} shape this server sends, and it defaults to 5 by 5. A
    /// {ready:false} reply has neither array, so 25 blank cells are drawn. A failed fetch draws a
    /// dummy board whose centre cell (index 12) is a free field, and any cell whose text contains
    /// "free" in any case gets a dashed outline. autoResizeText steps the font down from min(96,
    /// 75% of cell height) toward 9 px until the text fits.
    /// </summary>
    const string BingoHtml = @"<!doctype html>
<html lang='de'>
<head>
<meta charset='utf-8' />
<meta name='viewport' content='width=device-width,initial-scale=1' />
<title>BINGO Viewer</title>
<style>
  :root{ --bg:transparent; --line:#000; --text:#000; --done-bg:#ffd400; --done-text:#000; }
  html,body{height:100%}
  body{
    margin:0; background:var(--bg); color:var(--text);
    font-family:Inter, system-ui, -apple-system, Segoe UI, Roboto, Arial;
    display:flex; justify-content:center; align-items:center;
  }
  .wrap{ width:min(92vmin,1050px); padding:6px; box-sizing:border-box; }
  .letters{
    display:grid; grid-template-columns:repeat(5,1fr);
    font-weight:900; text-align:center; letter-spacing:2px;
    font-size:clamp(28px,5vmin,46px); margin-bottom:8px; color:#000;
  }
  .board{ position:relative; width:100%; aspect-ratio:1/1; outline:8px solid var(--line); outline-offset:-2px; }
  .cells{
    position:absolute; inset:0; display:grid;
    grid-template-columns:repeat(5,1fr); grid-template-rows:repeat(5,1fr);
    gap:6px; padding:6px; background:var(--line); box-sizing:border-box;
  }
  .cell{
    position:relative; display:flex; align-items:center; justify-content:center;
    text-align:center; padding:8px; font-weight:900; line-height:1.05;
    font-size:32px; user-select:none; background:#fff; color:#000; overflow:hidden;
    white-space:pre-wrap; word-break:normal; overflow-wrap:break-word; hyphens:auto;
  }
  .cell.done{ background:var(--done-bg); color:var(--done-text); }
  .cell.free{ outline:3px dashed #000; outline-offset:-6px; }
</style>
</head>
<body>
  <div class='wrap'>
    <div class='letters' aria-hidden='true'><span>B</span><span>I</span><span>N</span><span>G</span><span>O</span></div>
    <div class='board'><div id='cells' class='cells' aria-live='polite'></div></div>
  </div>

<script>
  const cellsEl = document.getElementById('cells');

  function autoResizeText(cell){
    let span = cell.firstElementChild;
    if(!span){
      span = document.createElement('span');
      span.style.display='block';
      span.style.maxWidth='100%';
      span.style.whiteSpace='pre-wrap';
      span.style.wordBreak='normal';
      span.style.overflowWrap='break-word';
      span.style.hyphens='auto';
      span.style.lineHeight='1.05';
      span.lang='de';
      span.textContent = cell.textContent;
      cell.textContent='';
      cell.appendChild(span);
    }
    const PAD=8, maxW=cell.clientWidth-PAD, maxH=cell.clientHeight-PAD;
    let size = Math.min(96, Math.floor(maxH*0.75));
    while(size>9){
      span.style.fontSize = size+'px';
      if(span.scrollWidth<=maxW && span.scrollHeight<=maxH) break;
      size--;
    }
  }

  // unterstützt sowohl {items[],done[]} als auch {cells:[{text,check}], rows, cols}
  function render(state){
    if(!state) state = {};
    const cols = state.cols || 5;
    const rows = state.rows || 5;

    // Daten normalisieren
    let items = [];
    let doneIdx = new Set();

    if (Array.isArray(state.items)) {
      items = state.items.slice(0, rows*cols);
      const d = state.done || [];
      d.forEach(i => doneIdx.add(i));
    } else if (Array.isArray(state.cells)) {
      items = state.cells.map(c => (c && c.text) ? String(c.text) : '');
      state.cells.forEach((c, i) => { if (c && c.check) doneIdx.add(i); });
    }

    while (items.length < rows*cols) items.push('');

    cellsEl.style.gridTemplateColumns = 'repeat('+cols+', 1fr)';
    cellsEl.style.gridTemplateRows    = 'repeat('+rows+', 1fr)';
    cellsEl.innerHTML = '';

    for (let i=0;i<rows*cols;i++){
      const div = document.createElement('div');
      div.className = 'cell' + (doneIdx.has(i) ? ' done' : '');
      const t = items[i] || '';
      if (String(t).toLowerCase().includes('free')) div.classList.add('free');
      div.textContent = t;
      cellsEl.appendChild(div);
      autoResizeText(div);
    }
  }

  async function tick(){
    try{
      const r = await fetch('/bingo-state', {cache:'no-store'});
      if(!r.ok) throw 0;
      render(await r.json());
    }catch(e){
      // Fallback-Dummy
      render({ items: Array.from({length:25}, (_,i)=> i===12 ? 'Free Field' : '') });
    }
  }
  tick(); setInterval(tick, 800);

  window.addEventListener('resize', () => {
    document.querySelectorAll('.cell').forEach(autoResizeText);
  });
</script>
</body>
</html>";

    private readonly HttpListener _listener = new();
    /// <summary>
    /// Replaced in Start once cancelled, because a cancelled token source cannot be reset.
    /// </summary>
    private CancellationTokenSource _cts = new();
    public int Port { get; }
    /// <summary>
    /// Reflects the listener itself, so Start and Stop use it to stay idempotent.
    /// </summary>
    public bool IsRunning => _listener.IsListening;

    /// <summary>
    /// Both prefixes are registered so a URL with either loopback host name is matched; only
    /// loopback addresses are bound.
    /// </summary>
    public HttpOverlayServer(int port = 7070)
    {
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Prefixes.Add($"http://localhost:{Port}/");
    }

    public void Start()
    {
        if (IsRunning) return;
        // Stop leaves the token source cancelled, so a restart needs a fresh one.
        if (_cts.IsCancellationRequested) _cts = new CancellationTokenSource();
        _listener.Start();
        // The loop runs unobserved on the pool and captures the current token, so a later
        // restart's new token source does not affect a loop that is already running.
        _ = Task.Run(() => LoopAsync(_cts.Token));
    }

    public void Stop()
    {
        if (!IsRunning) return;
        // Cancelling before stopping the listener means the pending GetContextAsync, which fails
        // once the listener stops, lands in the filtered catch and ends the loop.
        _cts.Cancel();
        _listener.Stop();
    }

    /// <summary>
    /// Accepts one request at a time and hands each off to its own task, so a slow Spotify lookup
    /// in one request does not hold up the next accept.
    /// </summary>
    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext? ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch when (ct.IsCancellationRequested) { break; }
            // Because the token is passed, a request accepted just as Stop runs may never be
            // handled.
            _ = Task.Run(() => HandleAsync(ctx), ct);
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        try
        {
            // Trimming the trailing slash and lowercasing makes "/Overlay/" match "/overlay"; the
            // root path "/" becomes "", which is why the empty case exists.
            var path = ctx.Request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();

            switch (path)
            {
                case "": case "/": case "/overlay":
                    await RespondHtmlAsync(ctx.Response, OverlayHtml);
                    return;

                case "/nowplaying":
                    await RespondJsonAsync(ctx.Response, await BuildNowPlayingAsync());
                    return;

                case "/bingo":
                    await RespondHtmlAsync(ctx.Response, BingoHtml);
                    return;

                case "/bingo-state":
                    {
                        var board = Core.BingoManager.GetBoard();
                        // With no board, ready=false is returned, and the page draws its default
                        // empty 5 by 5 grid from it.
                        if (board is null)
                        {
                            await RespondJsonAsync(ctx.Response, new { ready = false });
                            return;
                        }

                        // The text/check names must match what render reads in its cells branch;
                        // rows and cols resize the grid.
                        await RespondJsonAsync(ctx.Response, new
                        {
                            ready = true,
                            title = board.Title,
                            rows = board.Rows,
                            cols = board.Cols,
                            cells = board.Cells.Select(c => new { text = c.Text, check = c.Checked })
                        });
                        return;
                    }

                default:
                    // Unknown paths get a bare 404 with an empty body.
                    ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                    return;
            }
        }
        catch
        {
            // The 500 is only attempted while the output stream can still be written to.
            if (ctx.Response.OutputStream.CanWrite)
            {
                ctx.Response.StatusCode = 500;
                ctx.Response.Close();
            }
        }
    }


    /// <summary>
    /// Returns one of three shapes: "ok" with track data, "idle" when nothing is loaded, or "error"
    /// when the lookup throws. The overlay hides itself for anything but "ok".
    /// </summary>
    private async Task<object> BuildNowPlayingAsync()
    {
        try
        {
            var s = await SpotifyHandler.GetCurrentAsync();
            // A null result and a result without an item are both reported as idle.
            if (s == null || !s.HasItem)
            {
                return new { status = "idle" };
            }

            // These property names are what the page script reads (j.track, j.progress_ms and so
            // on), so renaming them breaks the overlay.
            return new
            {
                status = "ok",
                isPlaying = s.IsPlaying,
                track = s.TrackName,
                artists = string.Join(", ", s.Artists ?? Array.Empty<string>()),
                album = s.Album ?? "",
                cover = s.CoverUrl ?? "",
                progress_ms = s.ProgressMs,
                duration_ms = s.DurationMs
            };
        }
        catch
        {
            return new { status = "error", message = "spotify unavailable" };
        }
    }

    /// <summary>
    /// Writes the page as UTF-8 with no-store, then closes the response, which ends the request.
    /// </summary>
    private static async Task RespondHtmlAsync(HttpListenerResponse res, string html)
    {
        var bytes = Encoding.UTF8.GetBytes(html);
        res.StatusCode = 200;
        res.ContentType = "text/html; charset=utf-8";
        res.AddHeader("Cache-Control", "no-store");
        await res.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        res.Close();
    }

    private static async Task RespondJsonAsync(HttpListenerResponse res, object obj)
    {
        // Default serializer options apply no naming policy, so the anonymous types' lowercase and
        // underscored names reach the page unchanged.
        var json = JsonSerializer.Serialize(obj);
        var bytes = Encoding.UTF8.GetBytes(json);
        res.StatusCode = 200;
        res.ContentType = "application/json; charset=utf-8";
        res.AddHeader("Cache-Control", "no-store");
        await res.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        res.Close();
    }
    /// <summary>
    /// Stop runs first so the loop is cancelled before the listener is closed and the token source
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _listener.Close();
        _cts.Dispose();
    }
}
