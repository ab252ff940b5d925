/*
 * Serves one self-contained trainer page, with its styles and script inline, as a C# string. On
 * load, the script checks a token from localStorage against /api/ping. If that fails, it shows the
 * login form. After login, it loads the course list and the full exercise catalogue, and every
 * call sends the token as an X-Token header. Picking a course fetches that week's plan with every
 * item ticked. The trainer toggles items, adds catalogue entries through a modal that hides
 * anything already listed, and posts the chosen ids with a note to /api/stunde/archivieren.
 */
namespace SifuOrga;

/// <summary>
/// Holds only the page builder and has no fields, so every caller gets the same page and nothing is
/// shared between requests.
/// </summary>
public static class TrainerboardHtml
{
    /// <summary>
    /// Returns one verbatim string literal, so every double quote in the markup is written twice,
    /// and a single one would end the string. In the script, server text passes through alsText
    /// before entering innerHTML, so it arrives as escaped text. The count badge adds ticked plan
    /// items to all additions: five plan items with two unticked plus three additions shows 6
    /// Übungen gesamt, and a count of 1 drops the plural en. Each remove button carries its list
    /// index, so the list is re-rendered after every splice to keep the indexes matching positions.
    /// </summary>
    public static string GetHtml() => @"<!DOCTYPE html>
<html lang=""de"">
<head>
<meta charset=""UTF-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no"">
<title>Sifu-Orga Trainerboard</title>
<style>
* { box-sizing: border-box; margin: 0; padding: 0; }
body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', sans-serif;
       background: #F5F5F5; color: #212121; -webkit-tap-highlight-color: transparent; }
.header { background: #1976D2; color: white; padding: 14px 16px;
          display: flex; align-items: center; justify-content: space-between;
          position: sticky; top: 0; z-index: 100; box-shadow: 0 2px 6px rgba(0,0,0,0.25); }
.header h1 { font-size: 18px; font-weight: 700; }
.header-sub { font-size: 12px; opacity: 0.8; margin-top: 2px; }
.btn-logout { background: rgba(255,255,255,0.2); border: none; color: white;
              padding: 8px 16px; border-radius: 6px; font-size: 13px; cursor: pointer; }
.login-wrap { min-height: 100vh; background: #1976D2;
              display: flex; align-items: center; justify-content: center; padding: 20px; }
.login-card { background: white; border-radius: 16px; padding: 36px 28px;
              width: 100%; max-width: 380px; box-shadow: 0 8px 32px rgba(0,0,0,0.25); }
.login-logo { font-size: 56px; text-align: center; margin-bottom: 6px; }
.login-title { color: #1976D2; font-size: 22px; font-weight: 700;
               text-align: center; margin-bottom: 28px; }
label { font-size: 13px; color: #757575; font-weight: 600;
        display: block; margin-bottom: 5px; margin-top: 14px; }
input[type=text], input[type=password], select, textarea {
  width: 100%; padding: 14px; font-size: 16px;
  border: 1.5px solid #BDBDBD; border-radius: 8px; background: white;
  font-family: inherit; }
input:focus, select:focus, textarea:focus { outline: none; border-color: #1976D2; }
textarea { resize: none; }
.btn { width: 100%; padding: 16px; font-size: 16px; font-weight: 700;
       border: none; border-radius: 8px; cursor: pointer; margin-top: 16px; }
.btn:active { opacity: 0.85; }
.btn-blue { background: #1976D2; color: white; }
.btn-green { background: #2E7D32; color: white; }
.btn-grey { background: #E0E0E0; color: #424242; }
.btn-sm { width: auto; padding: 10px 18px; font-size: 14px; font-weight: 600;
          border: none; border-radius: 6px; cursor: pointer; margin-top: 0; }
.fehler { background: #FFEBEE; color: #C62828; padding: 12px 14px;
          border-radius: 8px; font-size: 14px; margin-top: 12px; display: none; }
.toast { position: fixed; bottom: 24px; left: 50%; transform: translateX(-50%);
         background: #2E7D32; color: white; padding: 14px 28px; border-radius: 10px;
         font-size: 15px; font-weight: 600; display: none; z-index: 500;
         box-shadow: 0 4px 16px rgba(0,0,0,0.25); white-space: nowrap; }
.seite { display: none; }
.seite.aktiv { display: block; }
.content { padding: 16px; max-width: 680px; margin: 0 auto; padding-bottom: 40px; }
.card { background: white; border: 1px solid #E0E0E0; border-radius: 10px;
        padding: 16px; margin-bottom: 12px; }
.card-title { font-size: 12px; font-weight: 700; color: #9E9E9E;
              text-transform: uppercase; letter-spacing: 0.6px; margin-bottom: 10px; }
.vorgabe-box { background: #E8F5E9; border: 1px solid #A5D6A7; border-radius: 10px;
               padding: 14px 16px; margin-bottom: 10px; }
.vorgabe-box h3 { color: #2E7D32; font-size: 15px; font-weight: 700; }
.vorgabe-kw { font-size: 12px; color: #555; margin-top: 3px; }
.uebung-item { background: white; border: 1.5px solid #E0E0E0; border-radius: 8px;
               padding: 14px; margin-bottom: 8px; display: flex; align-items: center;
               gap: 12px; cursor: pointer; user-select: none; }
.uebung-item:active { transform: scale(0.98); }
.uebung-item.gewaehlt { background: #F1F8E9; border-color: #81C784; }
.uebung-item.ergaenzung { background: #E3F2FD; border-color: #90CAF9; }
.check-circle { width: 28px; height: 28px; border-radius: 50%;
                border: 2px solid #BDBDBD; display: flex; align-items: center;
                justify-content: center; flex-shrink: 0; font-size: 14px; }
.uebung-item.gewaehlt .check-circle { background: #4CAF50; border-color: #4CAF50; color: white; }
.uebung-item.ergaenzung .check-circle { background: #1976D2; border-color: #1976D2; color: white; }
.uebung-info { flex: 1; min-width: 0; }
.uebung-titel { font-size: 15px; font-weight: 600; }
.uebung-block { font-size: 12px; color: #9E9E9E; margin-top: 2px; }
.remove-btn { background: #FFEBEE; border: none; color: #C62828; width: 36px; height: 36px;
              border-radius: 50%; font-size: 16px; cursor: pointer; flex-shrink: 0; }
.erg-header { display: flex; align-items: center; justify-content: space-between; margin-bottom: 10px; }
.erg-header h3 { font-size: 15px; font-weight: 700; color: #1976D2; }
.leer { color: #BDBDBD; font-size: 14px; text-align: center; padding: 16px; font-style: italic; }
.anzahl-wrap { text-align: center; margin-bottom: 12px; }
.anzahl-badge { background: #E3F2FD; color: #1976D2; padding: 6px 16px;
                border-radius: 20px; font-size: 14px; font-weight: 700; }
.modal-overlay { display: none; position: fixed; inset: 0;
                 background: rgba(0,0,0,0.55); z-index: 300; align-items: flex-end; }
.modal-overlay.aktiv { display: flex; }
.modal { background: white; border-radius: 20px 20px 0 0; padding: 20px;
         width: 100%; max-height: 80vh; display: flex; flex-direction: column; }
.modal h3 { font-size: 17px; font-weight: 700; margin-bottom: 12px; }
.modal-search { padding: 12px 14px; font-size: 15px; border: 1.5px solid #E0E0E0;
                border-radius: 8px; width: 100%; margin-bottom: 10px; }
.modal-list { overflow-y: auto; flex: 1; }
.modal-footer { display: flex; gap: 10px; margin-top: 14px; padding-top: 12px;
                border-top: 1px solid #F0F0F0; }
.modal-footer .btn { margin-top: 0; }
.block-trennlinie { font-size: 11px; font-weight: 700; color: #9E9E9E;
                    text-transform: uppercase; letter-spacing: 0.5px; padding: 8px 0 4px; }
</style>
</head>
<body>

<!-- ══ LOGIN ══ -->
<div class=""seite aktiv"" id=""seiteLogin"">
  <div class=""login-wrap"">
    <div class=""login-card"">
      <div class=""login-logo"">🥋</div>
      <div class=""login-title"">Sifu-Orga<br>Trainerboard</div>
      <label>Benutzername</label>
      <input type=""text"" id=""inpUser"" value=""tablet"" autocomplete=""username"">
      <label>Passwort</label>
      <input type=""password"" id=""inpPass"" autocomplete=""current-password"">
      <div class=""fehler"" id=""loginFehler""></div>
      <button class=""btn btn-blue"" onclick=""login()"">Anmelden</button>
    </div>
  </div>
</div>

<!-- ══ HAUPTSEITE ══ -->
<div class=""seite"" id=""seiteMain"">
  <div class=""header"">
    <div>
      <h1>🥋 Trainerboard</h1>
      <div class=""header-sub"" id=""headerSub""></div>
    </div>
    <button class=""btn-logout"" onclick=""window.location.href='/empfang'"">← Start</button>
<button class=""btn-logout"" style=""margin-left:8px"" onclick=""logout()"">Abmelden</button>
  </div>
  <div class=""content"">
    <div class=""card"">
      <div class=""card-title"">Kurs wählen</div>
      <select id=""selKurs"" onchange=""kursGewaehlt()"">
        <option value=""0"">— Kurs wählen —</option>
      </select>
    </div>
    <div id=""bereichVorgabe"" style=""display:none"">
      <div class=""vorgabe-box"">
        <h3>📅 Wochenvorgabe</h3>
        <div class=""vorgabe-kw"" id=""vorgabeKwText""></div>
      </div>
      <div id=""listeVorgabe""></div>
    </div>
    <div class=""card"" id=""bereichErgaenzung"" style=""display:none"">
      <div class=""erg-header"">
        <h3>➕ Ergänzungen</h3>
        <button class=""btn-sm btn-blue"" onclick=""modalOeffnen()"">Aus Datenbank</button>
      </div>
      <div id=""listeErgaenzung""><div class=""leer"">Noch keine Ergänzungen</div></div>
    </div>
    <div class=""anzahl-wrap"" id=""bereichAnzahl"" style=""display:none"">
      <span class=""anzahl-badge"" id=""anzahlText"">0 Übungen</span>
    </div>
    <div class=""card"" id=""bereichNotiz"" style=""display:none"">
      <div class=""card-title"">Notiz zur Stunde</div>
      <textarea id=""inpNotiz"" rows=""3"" placeholder=""Besonderheiten, Beobachtungen...""></textarea>
    </div>
    <button class=""btn btn-green"" id=""btnArchivieren"" style=""display:none""
            onclick=""stundeArchivieren()"">✓  Stunde archivieren</button>
  </div>
</div>

<!-- ══ MODAL ══ -->
<div class=""modal-overlay"" id=""modalOverlay"" onclick=""modalSchliessen(event)"">
  <div class=""modal"" onclick=""event.stopPropagation()"">
    <h3>Übung hinzufügen</h3>
    <input class=""modal-search"" type=""text"" id=""modalSuche""
           placeholder=""Suchen..."" oninput=""modalFiltern()"">
    <div class=""modal-list"" id=""modalListe""></div>
    <div class=""modal-footer"">
      <button class=""btn btn-grey"" onclick=""modalSchliessen()"">Abbrechen</button>
      <button class=""btn btn-blue"" onclick=""ergaenzungenUebernehmen()"">Hinzufügen</button>
    </div>
  </div>
</div>

<div class=""toast"" id=""toast""></div>

<script>
// ── State ─────────────────────────────────────────────────────────────────
let token        = localStorage.getItem('sifu_token') || '';
let currentUser  = localStorage.getItem('sifu_user')  || '';
let vorgabeListe = [];
let ergListe     = [];
let alleUebungen = [];
let modalAuswahl = new Set();

// ── Init ──────────────────────────────────────────────────────────────────
(async () => {
  if (token) {
    try {
      const r = await fetch('/api/ping', { headers: { 'X-Token': token } });
      const d = await r.json();
      if (d.ok) { await zeigeMain(); return; }
    } catch(e) {}
  }
  token = ''; currentUser = '';
  zeigeSeite('seiteLogin');
})();

document.getElementById('inpPass').addEventListener('keydown', e => {
  if (e.key === 'Enter') login();
});

// ── Seiten ────────────────────────────────────────────────────────────────
function zeigeSeite(id) {
  document.querySelectorAll('.seite').forEach(s => s.classList.remove('aktiv'));
  document.getElementById(id).classList.add('aktiv');
}

async function zeigeMain() {
  zeigeSeite('seiteMain');
  document.getElementById('headerSub').textContent = `Trainer: ${currentUser}`;
  await kurseladen();
  await uebungenLaden();
}

// ── Login ─────────────────────────────────────────────────────────────────
async function login() {
  const user = document.getElementById('inpUser').value.trim();
  const pass = document.getElementById('inpPass').value;
  const fehlerEl = document.getElementById('loginFehler');
  fehlerEl.style.display = 'none';
  try {
    const r = await fetch('/api/login', {
      method: 'POST',
      headers: { 'Content-Type': 'application/json' },
      body: JSON.stringify({ username: user, password: pass })
    });
    const d = await r.json();
    if (d.ok) {
      token = d.token; currentUser = d.user;
      localStorage.setItem('sifu_token', token);
      localStorage.setItem('sifu_user',  currentUser);
      await zeigeMain();
    } else {
      fehlerEl.textContent = d.fehler || 'Anmeldung fehlgeschlagen';
      fehlerEl.style.display = 'block';
    }
  } catch(e) {
    fehlerEl.textContent = 'Server nicht erreichbar. Bitte WLAN prüfen.';
    fehlerEl.style.display = 'block';
  }
}

function logout() {
  token = ''; currentUser = '';
  localStorage.removeItem('sifu_token');
  localStorage.removeItem('sifu_user');
  vorgabeListe = []; ergListe = [];
  versteckeKursInhalte();
  document.getElementById('selKurs').value = '0';
  zeigeSeite('seiteLogin');
}

// ── Kurse ─────────────────────────────────────────────────────────────────
async function kurseladen() {
  try {
    const r = await fetch('/api/kurse', { headers: { 'X-Token': token } });
    const d = await r.json();
    if (!d.ok) { alert('Kurse konnten nicht geladen werden.'); return; }
    const sel = document.getElementById('selKurs');
    sel.innerHTML = '<option value=""0"">— Kurs wählen —</option>';
    (d.kurse || []).forEach(k => {
      const o = document.createElement('option');
      o.value    = k.id;
      o.textContent = `${k.name}  (${k.tag} ${k.zeit})`;
      sel.appendChild(o);
    });
  } catch(e) { alert('Kurse konnten nicht geladen werden.'); }
}

async function kursGewaehlt() {
  const kursId = parseInt(document.getElementById('selKurs').value);
  versteckeKursInhalte();
  vorgabeListe = []; ergListe = [];
  document.getElementById('vorgabeKwText').textContent = '';
  rendereVorgabe();
  rendereErgaenzungen();
  if (kursId === 0) return;
  await vorgabeLaden(kursId);
  if (parseInt(document.getElementById('selKurs').value) !== kursId) return;
  zeigeKursInhalte();
}

function versteckeKursInhalte() {
  ['bereichVorgabe','bereichErgaenzung','bereichAnzahl','bereichNotiz','btnArchivieren']
    .forEach(id => document.getElementById(id).style.display = 'none');
}

function zeigeKursInhalte() {
  ['bereichVorgabe','bereichErgaenzung','bereichAnzahl','bereichNotiz','btnArchivieren']
    .forEach(id => document.getElementById(id).style.display = '');
  aktualisiereAnzahl();
}

// ── Vorgabe ───────────────────────────────────────────────────────────────
async function vorgabeLaden(kursId) {
  try {
    const r = await fetch(`/api/vorgabe/${kursId}`, { headers: { 'X-Token': token } });
    const d = await r.json();
    if (parseInt(document.getElementById('selKurs').value) !== kursId) return;
    if (!d.ok) return;
    document.getElementById('vorgabeKwText').textContent =
      `KW ${d.kw} · ${(d.liste||[]).length} Übungen`;
    vorgabeListe = (d.liste || []).map(u => ({...u, gewaehlt: true}));
    rendereVorgabe();
  } catch(e) {}
}

function rendereVorgabe() {
  const el = document.getElementById('listeVorgabe');
  if (vorgabeListe.length === 0) {
    el.innerHTML = '<div class=""leer"">Keine Wochenvorgabe für diese Woche</div>';
    return;
  }
  el.innerHTML = '';
  vorgabeListe.forEach((u, i) => {
    const div = document.createElement('div');
    div.className = `uebung-item${u.gewaehlt ? ' gewaehlt' : ''}`;
    div.innerHTML = `
      <div class=""check-circle"">${u.gewaehlt ? '✓' : ''}</div>
      <div class=""uebung-info"">
        <div class=""uebung-titel"">${alsText(u.titel)}</div>
        <div class=""uebung-block"">${alsText(u.block)}</div>
      </div>`;
    div.onclick = () => {
      vorgabeListe[i].gewaehlt = !vorgabeListe[i].gewaehlt;
      rendereVorgabe();
      aktualisiereAnzahl();
    };
    el.appendChild(div);
  });
}

// ── Ergänzungen ───────────────────────────────────────────────────────────
async function uebungenLaden() {
  try {
    const r = await fetch('/api/uebungen', { headers: { 'X-Token': token } });
    const d = await r.json();
    if (d.ok) alleUebungen = d.liste || [];
  } catch(e) {}
}

function rendereErgaenzungen() {
  const el = document.getElementById('listeErgaenzung');
  if (ergListe.length === 0) {
    el.innerHTML = '<div class=""leer"">Noch keine Ergänzungen</div>';
    return;
  }
  el.innerHTML = '';
  ergListe.forEach((u, i) => {
    const div = document.createElement('div');
    div.className = 'uebung-item ergaenzung';
    div.innerHTML = `
      <div class=""check-circle"">✓</div>
      <div class=""uebung-info"">
        <div class=""uebung-titel"">${alsText(u.titel)}</div>
        <div class=""uebung-block"">${alsText(u.block)}</div>
      </div>
      <button class=""remove-btn"" onclick=""ergEntfernen(${i})"">✕</button>`;
    el.appendChild(div);
  });
}

function ergEntfernen(i) {
  ergListe.splice(i, 1);
  rendereErgaenzungen();
  aktualisiereAnzahl();
}

function aktualisiereAnzahl() {
  const n = vorgabeListe.filter(u => u.gewaehlt).length + ergListe.length;
  document.getElementById('anzahlText').textContent =
    `${n} Übung${n !== 1 ? 'en' : ''} gesamt`;
}

// ── Modal ─────────────────────────────────────────────────────────────────
function modalOeffnen() {
  modalAuswahl = new Set();
  document.getElementById('modalSuche').value = '';
  modalFiltern();
  document.getElementById('modalOverlay').classList.add('aktiv');
  setTimeout(() => document.getElementById('modalSuche').focus(), 100);
}

function modalSchliessen(e) {
  if (e && e.target !== document.getElementById('modalOverlay')) return;
  document.getElementById('modalOverlay').classList.remove('aktiv');
}

function modalFiltern() {
  const suche = document.getElementById('modalSuche').value.toLowerCase();
  const bereitsVorgabe = new Set(vorgabeListe.map(u => u.id));
  const bereitsErg     = new Set(ergListe.map(u => u.id));
  const gefiltert = alleUebungen.filter(u =>
    !bereitsVorgabe.has(u.id) && !bereitsErg.has(u.id) &&
    (suche === '' || u.titel.toLowerCase().includes(suche) ||
     u.block.toLowerCase().includes(suche))
  );
  const el = document.getElementById('modalListe');
  if (gefiltert.length === 0) {
    el.innerHTML = '<div class=""leer"">Keine Übungen gefunden</div>';
    return;
  }
  const grouped = {};
  gefiltert.forEach(u => {
    if (!grouped[u.block]) grouped[u.block] = [];
    grouped[u.block].push(u);
  });
  el.innerHTML = '';
  Object.entries(grouped).forEach(([block, items]) => {
    const trenn = document.createElement('div');
    trenn.className = 'block-trennlinie';
    trenn.textContent = block;
    el.appendChild(trenn);
    items.forEach(u => {
      const div = document.createElement('div');
      const sel = modalAuswahl.has(u.id);
      div.className = `uebung-item${sel ? ' gewaehlt' : ''}`;
      div.innerHTML = `
        <div class=""check-circle"">${sel ? '✓' : ''}</div>
        <div class=""uebung-info"">
          <div class=""uebung-titel"">${alsText(u.titel)}</div>
          <div class=""uebung-block"">${alsText(u.block)}</div>
        </div>`;
      div.onclick = () => {
        if (modalAuswahl.has(u.id)) modalAuswahl.delete(u.id);
        else modalAuswahl.add(u.id);
        modalFiltern();
      };
      el.appendChild(div);
    });
  });
}

function ergaenzungenUebernehmen() {
  if (modalAuswahl.size === 0) {
    alert('Bitte mindestens eine Übung auswählen.');
    return;
  }
  const neu = alleUebungen.filter(u => modalAuswahl.has(u.id));
  ergListe = [...ergListe, ...neu];
  rendereErgaenzungen();
  aktualisiereAnzahl();
  document.getElementById('modalOverlay').classList.remove('aktiv');
}

// ── Stunde archivieren ────────────────────────────────────────────────────
async function stundeArchivieren() {
  const kursId  = parseInt(document.getElementById('selKurs').value);
  const notiz   = document.getElementById('inpNotiz').value.trim();
  const vIds    = vorgabeListe.filter(u => u.gewaehlt).map(u => u.id);
  const eIds    = ergListe.map(u => u.id);
  const alleIds = [...vIds, ...eIds];
  if (alleIds.length === 0) {
    alert('Bitte mindestens eine Übung auswählen.');
    return;
  }
  document.getElementById('btnArchivieren').disabled = true;
  try {
    const r = await fetch('/api/stunde/archivieren', {
      method: 'POST',
      headers: { 'Content-Type': 'application/json', 'X-Token': token },
      body: JSON.stringify({ KursId: kursId, Notiz: notiz, UebungIds: alleIds })
    });
    const d = await r.json();
    if (d.ok) {
      zeigeToast(`✓ Stunde archiviert! ${alleIds.length} Übungen gespeichert.`);
      document.getElementById('inpNotiz').value = '';
      ergListe = [];
      vorgabeListe.forEach(u => u.gewaehlt = true);
      rendereVorgabe();
      rendereErgaenzungen();
      aktualisiereAnzahl();
    } else {
      alert('Fehler: ' + (d.fehler || 'Unbekannt'));
    }
  } catch(e) {
    alert('Verbindungsfehler. Bitte erneut versuchen.');
  }
  document.getElementById('btnArchivieren').disabled = false;
}

// ── Toast ─────────────────────────────────────────────────────────────────
function zeigeToast(text) {
  const el = document.getElementById('toast');
  el.textContent = text;
  el.style.display = 'block';
  setTimeout(() => el.style.display = 'none', 3000);
}

function alsText(s) {
  const d = document.createElement('div');
  d.textContent = String(s);
  return d.innerHTML;
}
</script>
</body>
</html>";
}
