/*
 * Delivers the whole reception tablet page as one string of markup, styles and script, which runs
 * in the browser and talks to the server only through JSON calls under /api. The method returns
 * the same text on every call. The page keeps its state in script variables, plus the token and
 * user name in localStorage. Control runs from the sign-in card to a start menu, whose tiles open
 * the trainer board and exam-day views in new tabs or start a four-step enrollment wizard. The
 * wizard collects data, a tariff and consents, posts them in one request, then offers the contract
 * and a fresh start.
 */
namespace SifuOrga;

/// <summary>
/// HTML für das Empfang-Tablet-UI.
/// </summary>
public static class EmpfangHtml
{
    /// <summary>
    /// The body is a C# raw string literal with its closing quotes at column zero, so no
    /// indentation is stripped. It is not interpolated, so the braces in the CSS rules and script
    /// functions need no doubling and are sent as written. Exactly one element with the seite class
    /// carries aktiv at a time, and that is the only visible page among login, start and
    /// enrollment. zeigeSeite keeps this rule by clearing the class from every page before setting
    /// it on the target.
    /// </summary>
    public static string GetHtml() => """
<!DOCTYPE html>
<html lang="de">
<head>
<meta charset="UTF-8">
<meta name="viewport" content="width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no">
<title>Sifu-Orga Empfang</title>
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
label .req { color: #8b0000; font-weight: 700; }
input[type=text], input[type=password], input[type=date],
input[type=email], input[type=tel], select, textarea {
  width: 100%; padding: 14px; font-size: 16px;
  border: 1.5px solid #BDBDBD; border-radius: 8px;
  background: white; font-family: inherit; }
input:focus, select:focus, textarea:focus { outline: none; border-color: #1976D2; }
textarea { resize: none; }
.btn { width: 100%; padding: 16px; font-size: 16px; font-weight: 700;
       border: none; border-radius: 8px; cursor: pointer; margin-top: 16px; }
.btn:active { opacity: 0.85; }
.btn-blue  { background: #1976D2; color: white; }
.btn-green { background: #2E7D32; color: white; }
.btn-grey  { background: #E0E0E0; color: #424242; }
.btn-red   { background: #8b0000; color: white; }
.btn-sm { width: auto; padding: 10px 20px; font-size: 14px; font-weight: 600;
          border: none; border-radius: 6px; cursor: pointer; margin-top: 0; }
.fehler { background: #FFEBEE; color: #C62828; padding: 12px 14px;
          border-radius: 8px; font-size: 14px; margin-top: 12px; display: none; }
.toast { position: fixed; bottom: 24px; left: 50%; transform: translateX(-50%);
         background: #2E7D32; color: white; padding: 14px 28px; border-radius: 10px;
         font-size: 15px; font-weight: 600; display: none; z-index: 500;
         box-shadow: 0 4px 16px rgba(0,0,0,0.25); }
.seite { display: none; }
.seite.aktiv { display: block; }
.content { padding: 16px; max-width: 700px; margin: 0 auto; padding-bottom: 40px; }
.card { background: white; border: 1px solid #E0E0E0; border-radius: 10px;
        padding: 16px; margin-bottom: 12px; }
.card-title { font-size: 12px; font-weight: 700; color: #9E9E9E;
              text-transform: uppercase; letter-spacing: 0.6px; margin-bottom: 10px; }
.start-grid { display: grid; grid-template-columns: repeat(auto-fit, minmax(180px, 1fr));
              gap: 20px; padding: 40px 20px; max-width: 900px; margin: 0 auto; }
.start-tile { background: white; border: 2px solid #E0E0E0; border-radius: 16px;
              padding: 36px 20px; text-align: center; cursor: pointer;
              transition: all 0.2s; box-shadow: 0 2px 8px rgba(0,0,0,0.08); }
.start-tile:active { transform: scale(0.97); }
.start-tile.blau { border-color: #1976D2; }
.start-tile.rot  { border-color: #8b0000; }
.start-tile.gruen { border-color: #2E7D32; }
.start-tile .icon { font-size: 56px; margin-bottom: 14px; }
.start-tile h2 { font-size: 19px; font-weight: 700; margin-bottom: 8px; }
.start-tile p { font-size: 13px; color: #757575; line-height: 1.5; }
.progress-bar { display: flex; align-items: center; padding: 14px 16px;
                background: white; border-bottom: 1px solid #E0E0E0; }
.prog-step { display: flex; flex-direction: column; align-items: center; min-width: 64px; }
.prog-circle { width: 30px; height: 30px; border-radius: 50%;
               border: 2px solid #BDBDBD; display: flex; align-items: center;
               justify-content: center; font-size: 12px; font-weight: 700;
               color: #BDBDBD; margin-bottom: 4px; }
.prog-circle.aktiv  { border-color: #1976D2; color: #1976D2; background: #E3F2FD; }
.prog-circle.fertig { border-color: #2E7D32; background: #2E7D32; color: white; }
.prog-label { font-size: 10px; color: #BDBDBD; text-align: center; }
.prog-label.aktiv { color: #1976D2; font-weight: 700; }
.prog-label.fertig { color: #2E7D32; }
.prog-linie { flex: 1; height: 2px; background: #E0E0E0; }
.prog-linie.fertig { background: #2E7D32; }
.tarif-grid { display: grid; grid-template-columns: 1fr 1fr; gap: 12px; }
.tarif-card { border: 2px solid #E0E0E0; border-radius: 10px; padding: 16px;
              cursor: pointer; transition: all 0.15s; }
.tarif-card:active { transform: scale(0.98); }
.tarif-card.selected { border-color: #1976D2; background: #E3F2FD; }
.tarif-name  { font-size: 14px; font-weight: 700; margin-bottom: 6px; }
.tarif-preis { font-size: 24px; font-weight: 900; color: #1976D2; }
.tarif-info  { font-size: 12px; color: #757575; margin-top: 4px; }
.foto-preview { width: 130px; height: 130px; border-radius: 65px;
                border: 3px solid #1976D2; object-fit: cover;
                display: none; margin: 0 auto 12px; }
.foto-placeholder { width: 130px; height: 130px; border-radius: 65px;
                    border: 3px dashed #BDBDBD; display: flex; align-items: center;
                    justify-content: center; margin: 0 auto 12px;
                    font-size: 44px; cursor: pointer; background: #FAFAFA;
                    transition: border-color 0.2s; }
.foto-placeholder:active { border-color: #1976D2; }
.agb-box { background: #FAFAFA; border: 1px solid #E0E0E0; border-radius: 8px;
           padding: 14px; max-height: 280px; overflow-y: auto;
           font-size: 13px; line-height: 1.6; margin-bottom: 12px; }
.agb-box h4 { font-size: 13px; font-weight: 700; margin: 10px 0 4px; }
.agb-box p  { margin-bottom: 6px; }
.checkbox-row { display: flex; align-items: center; gap: 14px; padding: 14px;
                background: white; border: 1.5px solid #E0E0E0; border-radius: 8px;
                margin-bottom: 8px; cursor: pointer; user-select: none; }
.checkbox-row.checked { border-color: #2E7D32; background: #F1F8E9; }
.cb-box { width: 26px; height: 26px; border: 2px solid #BDBDBD; border-radius: 4px;
          display: flex; align-items: center; justify-content: center;
          flex-shrink: 0; font-size: 16px; color: transparent; }
.checkbox-row.checked .cb-box { background: #2E7D32; border-color: #2E7D32; color: white; }
.nav-row { display: flex; gap: 10px; margin-top: 16px; }
.nav-row .btn { margin-top: 0; }
</style>
</head>
<body>

<!-- LOGIN -->
<div class="seite aktiv" id="seiteLogin">
  <div class="login-wrap">
    <div class="login-card">
      <div class="login-logo">🥋</div>
      <div class="login-title">Sifu-Orga<br>Empfang</div>
      <label>Benutzername</label>
      <input type="text" id="inpUser" value="tablet" autocomplete="username">
      <label>Passwort</label>
      <input type="password" id="inpPass" autocomplete="current-password">
      <div class="fehler" id="loginFehler"></div>
      <button class="btn btn-blue" onclick="login()">Anmelden</button>
    </div>
  </div>
</div>

<!-- START -->
<div class="seite" id="seiteStart">
  <div class="header">
    <div>
      <h1>🥋 Sifu-Orga</h1>
      <div class="header-sub" id="startUser"></div>
    </div>
    <button class="btn-logout" onclick="logout()">Abmelden</button>
  </div>
  <div class="start-grid">
    <div class="start-tile blau" onclick="oeffneTrainerboard()">
      <div class="icon">🥋</div>
      <h2>Trainerboard</h2>
      <p>Stunde vorbereiten und archivieren</p>
    </div>
    <div class="start-tile rot" onclick="startRegistrierung()">
      <div class="icon">📝</div>
      <h2>Neues Mitglied</h2>
      <p>Vertrag aufnehmen und Foto machen</p>
    </div>
    <div class="start-tile gruen" onclick="oeffnePruefungstag()">
      <div class="icon">🎓</div>
      <h2>Pruefungstag</h2>
      <p>Pruefungen dokumentieren und Urkunden drucken</p>
    </div>
  </div>
</div>

<!-- REGISTRIERUNG -->
<div class="seite" id="seiteReg">
  <div class="header">
    <div>
      <h1>📝 Neues Mitglied</h1>
      <div class="header-sub" id="regSchrittLabel">Schritt 1 von 3</div>
    </div>
    <button class="btn-logout" onclick="abbrechen()">X Abbrechen</button>
  </div>

  <div class="progress-bar">
    <div class="prog-step">
      <div class="prog-circle aktiv" id="pc1">1</div>
      <div class="prog-label aktiv" id="pl1">Daten</div>
    </div>
    <div class="prog-linie" id="pline1"></div>
    <div class="prog-step">
      <div class="prog-circle" id="pc2">2</div>
      <div class="prog-label" id="pl2">Tarif</div>
    </div>
    <div class="prog-linie" id="pline2"></div>
    <div class="prog-step">
      <div class="prog-circle" id="pc3">3</div>
      <div class="prog-label" id="pl3">AGB</div>
    </div>
    <div class="prog-linie" id="pline3"></div>
    <div class="prog-step">
      <div class="prog-circle" id="pc4">4</div>
      <div class="prog-label" id="pl4">Fertig</div>
    </div>
  </div>

  <div class="content">

    <!-- SCHRITT 1 -->
    <div id="step1">

      <!-- FOTO -->
      <div class="card" style="text-align:center">
        <div class="card-title">Foto (optional)</div>
        <div class="foto-placeholder" id="fotoPlaceholder"
             onclick="document.getElementById('fotoInput').click()">📷</div>
        <img class="foto-preview" id="fotoPreview" alt="Foto">
        <input type="file" id="fotoInput" accept="image/*" capture="user"
               style="display:none" onchange="fotoGewaehlt(this)">
        <div id="fotoRetake" style="display:none; margin-top:10px">
          <button class="btn-sm btn-grey"
                  onclick="document.getElementById('fotoInput').click()">
            Neu aufnehmen
          </button>
        </div>
      </div>

      <!-- PERSOENLICHE DATEN -->
      <div class="card">
        <div class="card-title">Persoenliche Daten</div>
        <label>Vorname <span class="req">*</span></label>
        <input type="text" id="rVorname" placeholder="Vorname" autocomplete="given-name">
        <label>Nachname <span class="req">*</span></label>
        <input type="text" id="rNachname" placeholder="Nachname" autocomplete="family-name">
        <label>Geburtsdatum <span class="req">*</span></label>
        <input type="date" id="rGeburt">
        <label>Typ</label>
        <select id="rTyp" onchange="typGeaendert()">
          <option value="erwachsen">Erwachsen</option>
          <option value="kind">Kind / Jugendlicher</option>
        </select>
      </div>

      <!-- ADRESSE -->
      <div class="card">
        <div class="card-title">Adresse und Kontakt</div>
        <label>Strasse und Hausnummer</label>
        <input type="text" id="rStrasse" placeholder="Musterstrasse 1" autocomplete="street-address">
        <label>PLZ <span class="req">*</span></label>
        <input type="text" id="rPlz" placeholder="45772" inputmode="numeric" maxlength="5"
               autocomplete="postal-code" onblur="plzNachschlagen()">
        <label>Ort <span class="req">*</span></label>
        <input type="text" id="rOrt" placeholder="Marl" autocomplete="address-level2">
        <label>Telefon <span class="req">*</span></label>
        <input type="tel" id="rTelefon" placeholder="0178/..." autocomplete="tel">
        <label>E-Mail <span class="req">*</span></label>
        <input type="email" id="rEmail" placeholder="email@beispiel.de" autocomplete="email">
      </div>

      <!-- ERZIEHUNGSBERECHTIGTE -->
      <div class="card" id="erzCard" style="display:none">
        <div class="card-title">Erziehungsberechtigte/r</div>
        <label>Vorname <span class="req">*</span></label>
        <input type="text" id="rErzVorname">
        <label>Nachname <span class="req">*</span></label>
        <input type="text" id="rErzNachname">
        <label>Telefon <span class="req">*</span></label>
        <input type="tel" id="rErzTelefon">
        <label>E-Mail <span class="req">*</span></label>
        <input type="email" id="rErzEmail">
      </div>

      <div class="fehler" id="step1Fehler"></div>
      <button class="btn btn-blue" onclick="naechsterSchritt(2)">Weiter - Tarif waehlen</button>
    </div>

    <!-- SCHRITT 2 -->
    <div id="step2" style="display:none">
      <div class="card">
        <div class="card-title">Vertragsbeginn</div>
        <input type="date" id="rVBeginn">
      </div>
      <div class="card">
        <div class="card-title">Tarif waehlen *</div>
        <div class="tarif-grid" id="tarifGrid">
          <div style="color:#BDBDBD;font-size:14px;padding:20px">Wird geladen...</div>
        </div>
      </div>
      <div class="card">
        <div class="card-title">T-Shirt Groesse</div>
        <select id="rTshirt"></select>
      </div>
      <div class="fehler" id="step2Fehler"></div>
      <div class="nav-row">
        <button class="btn btn-grey" onclick="naechsterSchritt(1)">Zurueck</button>
        <button class="btn btn-blue" onclick="naechsterSchritt(3)">Weiter - AGB</button>
      </div>
    </div>

    <!-- SCHRITT 3 -->
    <div id="step3" style="display:none">
      <div class="card">
        <div class="card-title">Allgemeine Geschaeftsbedingungen</div>
        <div class="agb-box" id="agbText">Wird geladen...</div>
      </div>
      <div class="card">
        <div class="card-title">Einwilligungen</div>
        <div class="checkbox-row" id="cbAgb" onclick="toggleCb('cbAgb')">
          <div class="cb-box">v</div>
          <div>Ich habe die AGB gelesen und akzeptiere diese verbindlich.</div>
        </div>
        <div class="checkbox-row" id="cbFotoJa" onclick="fotoEinwilligungSetzen('erteilt')">
          <div class="cb-box">v</div>
          <div><strong>JA</strong> - Ich stimme der Veroeffentlichung von Fotos/Videos zu.</div>
        </div>
        <div class="checkbox-row" id="cbFotoNein" onclick="fotoEinwilligungSetzen('verweigert')">
          <div class="cb-box">v</div>
          <div><strong>NEIN</strong> - Ich stimme der Veroeffentlichung nicht zu.</div>
        </div>
      </div>
      <div class="fehler" id="step3Fehler"></div>
      <div class="nav-row">
        <button class="btn btn-grey" onclick="naechsterSchritt(2)">Zurueck</button>
        <button class="btn btn-green" onclick="registrieren()">Jetzt registrieren</button>
      </div>
    </div>

    <!-- SCHRITT 4 -->
    <div id="step4" style="display:none; text-align:center; padding:40px 0">
      <div style="font-size:72px; margin-bottom:16px">🎉</div>
      <h2 style="color:#2E7D32; font-size:24px; margin-bottom:10px">Registrierung erfolgreich!</h2>
      <p id="fertigText" style="color:#757575; margin-bottom:32px; font-size:16px"></p>
      <button class="btn btn-red" onclick="vertragOeffnen()" style="max-width:400px; margin:0 auto 12px">
        Vertrag drucken
      </button>
      <button class="btn btn-blue" onclick="neueRegistrierung()" style="max-width:400px; margin:0 auto 12px">
        Naechstes Mitglied
      </button>
      <button class="btn btn-grey" onclick="abbrechen()" style="max-width:400px; margin:0 auto">
        Zurueck zum Start
      </button>
    </div>

  </div>
</div>

<div class="toast" id="toast"></div>

<script>
function esc(s) { if (s === null || s === undefined) return ''; return String(s).replace(/[&<>"']/g, function(c) { return { '&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;',"'":'&#39;' }[c]; }); }

var token        = localStorage.getItem('sifu_token') || '';
var currentUser  = localStorage.getItem('sifu_user')  || '';
var aktSchritt   = 1;
var fotoBase64   = '';
var selectedTarif = null;
var fotoEinwilligungWert = '';
var neuesMitgliedId = 0;
var schulprofil  = null;
var alleTarife   = [];

// T-Shirt-Groessen: Kinder 116-158, Erwachsene XS-XXL (muss zur PC-Seite passen)
var TSHIRT_KIND = ['', '116', '128', '140', '152', '158'];
var TSHIRT_ERWACHSEN = ['', 'XS', 'S', 'M', 'L', 'XL', 'XXL'];

(function() {
  if (token) {
    fetch('/api/ping', { headers: { 'X-Token': token } })
      .then(function(r) { return r.json(); })
      .then(function(d) {
        if (d.ok) {
          zeigeStart();
          tarifeLaden();
          schulprofilLaden();
        } else {
          token = ''; currentUser = '';
          zeigeSeite('seiteLogin');
        }
      })
      .catch(function() {
        token = ''; currentUser = '';
        zeigeSeite('seiteLogin');
      });
  } else {
    zeigeSeite('seiteLogin');
  }
})();

document.getElementById('inpPass').addEventListener('keydown', function(e) {
  if (e.key === 'Enter') login();
});

function zeigeSeite(id) {
  var seiten = document.querySelectorAll('.seite');
  for (var i = 0; i < seiten.length; i++) seiten[i].classList.remove('aktiv');
  document.getElementById(id).classList.add('aktiv');
}

function zeigeStart() {
  zeigeSeite('seiteStart');
  document.getElementById('startUser').textContent = 'Angemeldet: ' + currentUser;
}

function abbrechen() {
  zeigeStart();
}

function oeffneTrainerboard() {
  window.open('/trainerboard', '_blank');
}

function oeffnePruefungstag() {
  window.open('/pruefungstag', '_blank');
}

function login() {
  var user = document.getElementById('inpUser').value.trim();
  var pass = document.getElementById('inpPass').value;
  var fehlerEl = document.getElementById('loginFehler');
  fehlerEl.style.display = 'none';
  fetch('/api/login', {
    method: 'POST',
    headers: { 'Content-Type': 'application/json' },
    body: JSON.stringify({ username: user, password: pass })
  })
  .then(function(r) { return r.json(); })
  .then(function(d) {
    if (d.ok) {
      token = d.token; currentUser = d.user;
      localStorage.setItem('sifu_token', token);
      localStorage.setItem('sifu_user',  currentUser);
      tarifeLaden();
      schulprofilLaden();
      zeigeStart();
    } else {
      fehlerEl.textContent = d.fehler || 'Anmeldung fehlgeschlagen';
      fehlerEl.style.display = 'block';
    }
  })
  .catch(function() {
    fehlerEl.textContent = 'Server nicht erreichbar.';
    fehlerEl.style.display = 'block';
  });
}

function logout() {
  token = ''; currentUser = '';
  localStorage.removeItem('sifu_token');
  localStorage.removeItem('sifu_user');
  zeigeSeite('seiteLogin');
}

function startRegistrierung() {
  aktSchritt = 1;
  fotoBase64 = ''; selectedTarif = null;
  fotoEinwilligungWert = ''; neuesMitgliedId = 0;
  document.getElementById('rVorname').value     = '';
  document.getElementById('rNachname').value    = '';
  document.getElementById('rGeburt').value      = '';
  document.getElementById('rTyp').value         = 'erwachsen';
  document.getElementById('rStrasse').value     = '';
  document.getElementById('rPlz').value         = '';
  document.getElementById('rOrt').value         = '';
  document.getElementById('rTelefon').value     = '';
  document.getElementById('rEmail').value       = '';
  document.getElementById('rErzVorname').value  = '';
  document.getElementById('rErzNachname').value = '';
  document.getElementById('rErzTelefon').value  = '';
  document.getElementById('rErzEmail').value    = '';
  document.getElementById('rVBeginn').value     = new Date(Date.now() - new Date().getTimezoneOffset() * 60000).toISOString().split('T')[0];
  document.getElementById('erzCard').style.display = 'none';
  tshirtListeAktualisieren('erwachsen');
  fotoReset();
  document.getElementById('cbAgb').classList.remove('checked');
  document.getElementById('cbFotoJa').classList.remove('checked');
  document.getElementById('cbFotoNein').classList.remove('checked');
  zeigeSeite('seiteReg');
  zeigeSchritt(1);
}

function zeigeSchritt(n) {
  aktSchritt = n;
  for (var i = 1; i <= 4; i++) {
    var el = document.getElementById('step' + i);
    if (el) el.style.display = i === n ? 'block' : 'none';
  }
  document.getElementById('regSchrittLabel').textContent =
    n < 4 ? 'Schritt ' + n + ' von 3' : 'Abgeschlossen';
  for (var i = 1; i <= 4; i++) {
    var pc = document.getElementById('pc' + i);
    var pl = document.getElementById('pl' + i);
    if (!pc) continue;
    if (i < n) {
      pc.className = 'prog-circle fertig';
      pc.textContent = 'v';
      pl.className = 'prog-label fertig';
    } else if (i === n) {
      pc.className = 'prog-circle aktiv';
      pc.textContent = String(i);
      pl.className = 'prog-label aktiv';
    } else {
      pc.className = 'prog-circle';
      pc.textContent = String(i);
      pl.className = 'prog-label';
    }
    if (i <= 3) {
      var line = document.getElementById('pline' + i);
      if (line) line.className = 'prog-linie' + (i < n ? ' fertig' : '');
    }
  }
}

function naechsterSchritt(n) {
  if (n > aktSchritt) {
    if (!validiereSchritt(aktSchritt)) return;
  }
  zeigeSchritt(n);
  if (n === 2) rendereTarife();
}

function validiereSchritt(n) {
  if (n === 1) {
    var fehlerEl = document.getElementById('step1Fehler');
    if (!document.getElementById('rVorname').value.trim()) {
      zeigeFehler('step1Fehler', 'Bitte Vorname eingeben.'); return false;
    }
    if (!document.getElementById('rNachname').value.trim()) {
      zeigeFehler('step1Fehler', 'Bitte Nachname eingeben.'); return false;
    }
    if (!document.getElementById('rGeburt').value) {
      zeigeFehler('step1Fehler', 'Bitte Geburtsdatum eingeben.'); return false;
    }
    var plz = document.getElementById('rPlz').value.trim();
    if (!/^[0-9]{5}$/.test(plz)) {
      zeigeFehler('step1Fehler', 'Die PLZ muss genau 5 Ziffern haben.'); return false;
    }
    if (!document.getElementById('rOrt').value.trim()) {
      zeigeFehler('step1Fehler', 'Bitte den Ort eingeben.'); return false;
    }
    if (!document.getElementById('rTelefon').value.trim()) {
      zeigeFehler('step1Fehler', 'Bitte eine Telefonnummer eingeben.'); return false;
    }
    var email = document.getElementById('rEmail').value.trim();
    if (!email || email.indexOf('@') === -1) {
      zeigeFehler('step1Fehler', 'Bitte eine gueltige E-Mail-Adresse eingeben.'); return false;
    }
    // Bei Kindern/Jugendlichen ist ein Erziehungsberechtigter Pflicht
    if (document.getElementById('rTyp').value === 'kind') {
      if (!document.getElementById('rErzVorname').value.trim()) {
        zeigeFehler('step1Fehler', 'Bitte Vorname des Erziehungsberechtigten eingeben.'); return false;
      }
      if (!document.getElementById('rErzNachname').value.trim()) {
        zeigeFehler('step1Fehler', 'Bitte Nachname des Erziehungsberechtigten eingeben.'); return false;
      }
      if (!document.getElementById('rErzTelefon').value.trim()) {
        zeigeFehler('step1Fehler', 'Bitte Telefonnummer des Erziehungsberechtigten eingeben.'); return false;
      }
      var erzEmail = document.getElementById('rErzEmail').value.trim();
      if (!erzEmail || erzEmail.indexOf('@') === -1) {
        zeigeFehler('step1Fehler', 'Bitte eine gueltige E-Mail-Adresse des Erziehungsberechtigten eingeben.'); return false;
      }
    }
    fehlerEl.style.display = 'none';
    return true;
  }
  if (n === 2) {
    if (!selectedTarif) {
      zeigeFehler('step2Fehler', 'Bitte einen Tarif waehlen.'); return false;
    }
    document.getElementById('step2Fehler').style.display = 'none';
    return true;
  }
  if (n === 3) {
    if (!schulprofil) {
      zeigeFehler('step3Fehler', 'AGB konnten nicht geladen werden.'); return false;
    }
    if (!document.getElementById('cbAgb').classList.contains('checked')) {
      zeigeFehler('step3Fehler', 'Bitte AGB akzeptieren.'); return false;
    }
    if (!fotoEinwilligungWert) {
      zeigeFehler('step3Fehler', 'Bitte Foto-Einwilligung waehlen.'); return false;
    }
    document.getElementById('step3Fehler').style.display = 'none';
    return true;
  }
  return true;
}

function zeigeFehler(id, text) {
  var el = document.getElementById(id);
  el.textContent = text;
  el.style.display = 'block';
}

// ── PLZ AUTOMATIK (wie am PC — nutzt dieselbe PlzService-Tabelle) ──────────
function plzNachschlagen() {
  var plzEl = document.getElementById('rPlz');
  var ortEl = document.getElementById('rOrt');
  var plz = plzEl.value.trim();
  if (!/^[0-9]{5}$/.test(plz)) return;
  if (ortEl.value.trim()) return; // Ort schon eingetragen, nicht ueberschreiben
  fetch('/api/empfang/plz/' + plz, { headers: { 'X-Token': token } })
    .then(function(r) { return r.json(); })
    .then(function(d) {
      if (d.ok && d.ort) ortEl.value = d.ort;
    })
    .catch(function() {});
}

// ── FOTO ──────────────────────────────────────────────────────────────────
function fotoGewaehlt(input) {
  if (!input.files || !input.files[0]) return;
  var reader = new FileReader();
  reader.onload = function(e) {
    // Vor dem Base64-Versand im Browser verkleinern (max. 480px Kante).
    var img = new Image();
    img.onload = function() {
      var maxSeite = 480;
      var breite = img.width, hoehe = img.height;
      if (breite > maxSeite || hoehe > maxSeite) {
        if (breite > hoehe) { hoehe = Math.round(hoehe * maxSeite / breite); breite = maxSeite; }
        else { breite = Math.round(breite * maxSeite / hoehe); hoehe = maxSeite; }
      }
      var canvas = document.createElement('canvas');
      canvas.width = breite; canvas.height = hoehe;
      canvas.getContext('2d').drawImage(img, 0, 0, breite, hoehe);
      fotoBase64 = canvas.toDataURL('image/jpeg', 0.85);
      document.getElementById('fotoPlaceholder').style.display = 'none';
      var prev = document.getElementById('fotoPreview');
      prev.src = fotoBase64;
      prev.style.display = 'block';
      document.getElementById('fotoRetake').style.display = 'block';
    };
    img.src = e.target.result;
  };
  reader.readAsDataURL(input.files[0]);
}

function fotoReset() {
  fotoBase64 = '';
  document.getElementById('fotoPlaceholder').style.display = 'flex';
  document.getElementById('fotoPreview').style.display = 'none';
  document.getElementById('fotoRetake').style.display = 'none';
  var inp = document.getElementById('fotoInput');
  if (inp) inp.value = '';
}

// ── TYP ───────────────────────────────────────────────────────────────────
function typGeaendert() {
  var istKind = document.getElementById('rTyp').value === 'kind';
  document.getElementById('erzCard').style.display = istKind ? 'block' : 'none';
  tshirtListeAktualisieren(document.getElementById('rTyp').value);
  if (selectedTarif && istKindTyp(selectedTarif.typ) !== istKindTyp(document.getElementById('rTyp').value)) selectedTarif = null;
  rendereTarife();
}

// ── T-SHIRT GROESSEN (Kind: 116-158, Erwachsen: XS-XXL) ────────────────────
function tshirtListeAktualisieren(typ) {
  var sel = document.getElementById('rTshirt');
  var vorher = sel.value;
  var groessen = typ === 'kind' ? TSHIRT_KIND : TSHIRT_ERWACHSEN;
  sel.innerHTML = '';
  groessen.forEach(function(g) {
    var opt = document.createElement('option');
    opt.value = g;
    opt.textContent = g === '' ? '-- bitte waehlen --' : g;
    sel.appendChild(opt);
  });
  if (groessen.indexOf(vorher) !== -1) sel.value = vorher;
}

// ── TARIFE ────────────────────────────────────────────────────────────────
var tarifeLadeFehler = '';

// "kind"/"kids"/"kinder" werden in der Datenbank uneinheitlich benutzt
// (siehe Stammdaten > Kurse & Tarife: dort steht "kids", das Auswahlfeld
// hier sendet "kind") — daher als Synonyme behandeln statt strikt zu
// vergleichen. So funktioniert es unabhaengig davon, welche Schreibweise
// beim Anlegen eines Tarifs verwendet wurde.
function istKindTyp(t) {
  var w = (t || '').toLowerCase().trim();
  return w === 'kind' || w === 'kids' || w === 'kinder' || w === 'kind/jugendlicher';
}

function tarifeLaden() {
  tarifeLadeFehler = '';
  fetch('/api/empfang/tarife', { headers: { 'X-Token': token } })
  .then(function(r) { return r.json(); })
  .then(function(d) {
    if (d.ok) {
      alleTarife = d.tarife || [];
      rendereTarife();
    } else {
      tarifeLadeFehler = d.fehler || 'Server hat "ok: false" zurueckgegeben.';
      rendereTarife();
    }
  })
  .catch(function(e) {
    tarifeLadeFehler = 'Verbindungsfehler: ' + e.message;
    rendereTarife();
  });
}

function rendereTarife() {
  var typEl = document.getElementById('rTyp');
  var grid  = document.getElementById('tarifGrid');
  if (!typEl || !grid) return;
  var typ = typEl.value;

  if (tarifeLadeFehler) {
    grid.innerHTML = '<div style="color:#C62828;padding:20px">Tarife konnten nicht geladen werden: ' + esc(tarifeLadeFehler) +
      '<br><button class="btn-sm btn-grey" style="margin-top:10px" onclick="tarifeLaden()">Erneut versuchen</button></div>';
    return;
  }

  // Kind/Kids/Kinder als Synonyme behandeln (siehe istKindTyp oben),
  // da die DB "kids" statt "kind" nutzt.
  var typIstKind = istKindTyp(typ);
  var gefiltert = alleTarife.filter(function(t) {
    return istKindTyp(t.typ) === typIstKind;
  });
  if (gefiltert.length === 0) {
    grid.innerHTML = '<div style="color:#BDBDBD;padding:20px">Keine Tarife fuer "' + esc(typ) + '" vorhanden (insgesamt ' +
      alleTarife.length + ' Tarif(e) geladen). Bitte in Stammdaten &gt; Kurse &amp; Tarife pruefen, ob ein aktiver Tarif mit Typ "' + esc(typ) + '" existiert.' +
      '<br><button class="btn-sm btn-grey" style="margin-top:10px" onclick="tarifeLaden()">Tarife neu laden</button></div>';
    return;
  }
  grid.innerHTML = '';
  gefiltert.forEach(function(t) {
    var div = document.createElement('div');
    var isSel = selectedTarif && selectedTarif.id === t.id;
    div.className = 'tarif-card' + (isSel ? ' selected' : '');
    div.innerHTML =
      '<div class="tarif-name">' + esc(t.bezeichnung) + '</div>' +
      '<div class="tarif-preis">' + t.preis.toFixed(2).replace('.', ',') + ' EUR</div>' +
      '<div class="tarif-info">' + t.laufzeit + ' Monate Laufzeit</div>';
    div.onclick = function() {
      selectedTarif = t;
      rendereTarife();
    };
    grid.appendChild(div);
  });
}

// ── SCHULPROFIL ───────────────────────────────────────────────────────────
function schulprofilLaden() {
  fetch('/api/empfang/schulprofil', { headers: { 'X-Token': token } })
  .then(function(r) { return r.json(); })
  .then(function(d) {
    if (d.ok) {
      schulprofil = d;
      var agbEl = document.getElementById('agbText');
      if (agbEl) {
        if (d.agb && d.agb.trim()) {
          agbEl.innerHTML = d.agb.replace(/\n/g, '<br>');
        } else {
          agbEl.innerHTML = agbStandardHtml();
        }
      }
    } else {
      agbFehlerZeigen();
    }
  })
  .catch(function() { agbFehlerZeigen(); });
}

function agbFehlerZeigen() {
  var agbEl = document.getElementById('agbText');
  if (agbEl) agbEl.innerHTML = '<div style="color:#C62828">AGB konnten nicht geladen werden.' +
    '<br><button class="btn-sm btn-grey" style="margin-top:10px" onclick="schulprofilLaden()">Erneut versuchen</button></div>';
}

// ── CHECKBOXEN ────────────────────────────────────────────────────────────
function toggleCb(id) {
  document.getElementById(id).classList.toggle('checked');
}

function fotoEinwilligungSetzen(wert) {
  fotoEinwilligungWert = wert;
  document.getElementById('cbFotoJa').classList.toggle('checked',   wert === 'erteilt');
  document.getElementById('cbFotoNein').classList.toggle('checked', wert === 'verweigert');
}

// ── REGISTRIEREN ──────────────────────────────────────────────────────────
function registrieren() {
  if (!validiereSchritt(3)) return;
  var btn = document.querySelector('#step3 .btn-green');
  btn.disabled = true;
  btn.textContent = 'Wird gespeichert...';
  var daten = {
    Vorname:          document.getElementById('rVorname').value.trim(),
    Nachname:         document.getElementById('rNachname').value.trim(),
    Geburt:           document.getElementById('rGeburt').value,
    Typ:              document.getElementById('rTyp').value,
    Strasse:          document.getElementById('rStrasse').value.trim(),
    Plz:              document.getElementById('rPlz').value.trim(),
    Ort:              document.getElementById('rOrt').value.trim(),
    Telefon:          document.getElementById('rTelefon').value.trim(),
    Email:            document.getElementById('rEmail').value.trim(),
    ErzVorname:       document.getElementById('rErzVorname').value.trim(),
    ErzNachname:      document.getElementById('rErzNachname').value.trim(),
    ErzTelefon:       document.getElementById('rErzTelefon').value.trim(),
    ErzEmail:         document.getElementById('rErzEmail').value.trim(),
    VBeginn:          document.getElementById('rVBeginn').value,
    VLaufzeit:        String(selectedTarif.laufzeit),
    VPreis:           selectedTarif.preis.toFixed(2).replace('.', ','),
    Tshirt:           document.getElementById('rTshirt').value,
    FotoEinwilligung: fotoEinwilligungWert,
    Foto:             fotoBase64
  };
  fetch('/api/empfang/registrieren', {
    method: 'POST',
    headers: { 'Content-Type': 'application/json', 'X-Token': token },
    body: JSON.stringify(daten)
  })
  .then(function(r) { return r.json(); })
  .then(function(d) {
    if (d.ok) {
      neuesMitgliedId = d.id;
      document.getElementById('fertigText').textContent =
        daten.Vorname + ' ' + daten.Nachname +
        ' wurde erfolgreich registriert (ID: ' + d.id + ').';
      zeigeSchritt(4);
    } else {
      zeigeFehler('step3Fehler', 'Fehler: ' + (d.fehler || 'Unbekannt'));
    }
    btn.disabled = false;
    btn.textContent = 'Jetzt registrieren';
  })
  .catch(function() {
    zeigeFehler('step3Fehler', 'Verbindungsfehler. Bitte erneut versuchen.');
    btn.disabled = false;
    btn.textContent = 'Jetzt registrieren';
  });
}

// ── VERTRAG ───────────────────────────────────────────────────────────────
function vertragOeffnen() {
  window.open('/api/empfang/vertrag/' + neuesMitgliedId + '?token=' + token, '_blank');
}

function neueRegistrierung() {
  startRegistrierung();
}

// ── TOAST ─────────────────────────────────────────────────────────────────
function zeigeToast(text) {
  var el = document.getElementById('toast');
  el.textContent = text;
  el.style.display = 'block';
  setTimeout(function() { el.style.display = 'none'; }, 3000);
}

// ── AGB STANDARD ─────────────────────────────────────────────────────────
function agbStandardHtml() {
  return '<h4>Paragraph 1 Mitgliedschaft</h4>' +
    '<p>Diese AGB sind Bestandteil des Vertrages und gelten fuer alle Vertraege.</p>' +
    '<h4>Paragraph 4 Vertragsdauer und Kuendigung</h4>' +
    '<p>Die Vertragslaufzeit beginnt mit Vertragsunterzeichnung. Kuendigung schriftlich.</p>' +
    '<h4>Paragraph 5 Zahlung</h4>' +
    '<p>Beitraege werden zum 5. des Kalendermonats im Voraus faellig.</p>' +
    '<h4>Paragraph 6 Nichtteilnahme</h4>' +
    '<p>Beitrag auch bei Nichtteilnahme zu zahlen. Bei Krankheit Attest erforderlich.</p>' +
    '<h4>Paragraph 13 Datenschutz</h4>' +
    '<p>Personenbezogene Daten werden nur zweckgebunden verarbeitet.</p>' +
    '<h4>Paragraph 16 Nebenabreden</h4>' +
    '<p>Muendliche Nebenabreden bestehen nicht.</p>';
}
</script>
</body>
</html>
""";
}
