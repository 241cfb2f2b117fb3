/*
 * Switches the main window between three views: settings, a service counter where an operator
 * advances ticket numbers, and a full-screen display that shows a web page in WebView2. At load
 * the stored settings choose the view: without a VAT number the settings view opens, otherwise the
 * saved mode opens either the display or the counter. The counter view logs in through the shared
 * ApiClient. A two-second DispatcherTimer then polls the "status" action while the plus, minus and
 * reset buttons send actions, and a busy flag plus an action counter keep a poll reply from
 * overwriting an action's result. The display view derives a base address from the API URL, syncs
 * media into a local cache folder, and answers the page's asset requests from that cache.
 * Full-screen state lives in fields that every view restores when it leaves full screen.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SyveZo.Models;
using SyveZo.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Collections.Generic;

namespace SyveZo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loaded once at startup and replaced by a fresh load in CaricaElencoSportelliAsync only
        /// when no VAT number is found. It is written to disk after saving settings and after a
        /// successful counter login.
        /// </summary>
        private AppSettings _settings;
        /// <summary>
        /// Shared client for counter and display calls. Its ApiUrl is updated on save and before
        /// loading the counter list, while the two credential checks in the settings view use
        /// throwaway clients built from the typed URL.
        /// </summary>
        private ApiClient _apiClient;
        /// <summary>
        /// Null until a counter login succeeds. Polling, the dashboard refresh and the action
        /// buttons do nothing while it is null, and changing counter sets it back to null.
        /// </summary>
        private SportelloSession? _currentSession;
        /// <summary>
        /// Started only when the counter view shows with a session. It is stopped by the settings
        /// view, the display view and a counter change, and it ticks on the UI thread.
        /// </summary>
        private readonly DispatcherTimer _pollingTimer;
        /// <summary>
        /// True while EseguiChiamataAsync awaits the server. It blocks a second action and makes
        /// polling ticks return at once.
        /// </summary>
        private bool _isActionInProgress = false;
        /// <summary>
        /// Incremented at the start of every action. For example, a tick reads 3, a plus click
        /// raises it to 4 while the status call is pending, and the tick then discards its reply
        /// because 3 no longer matches.
        /// </summary>
        private int _azioniAvviate = 0;
        private bool _isFullScreen = false;
        /// <summary>
        /// Window state and style captured on entering full screen and put back on leaving it. Both
        /// fields must only be written when _isFullScreen is false, or the borderless maximized
        /// state would be saved as the one to restore.
        /// </summary>
        private WindowState _prevWindowState = WindowState.Normal;
        private WindowStyle _prevWindowStyle = WindowStyle.SingleBorderWindow;
        /// <summary>
        /// Set on the first WebView2 setup so that the catch-all request filter and its handler are
        /// attached once, however many times the display view is opened.
        /// </summary>
        private bool _isWebViewFilterRegistered = false;

        public MainWindow()
        {
            // Settings must be loaded before the ApiClient is built, because the client takes its
            // URL from them.
            InitializeComponent();
            _settings = AppSettings.Load();
            _apiClient = new ApiClient(_settings.ApiUrl);

            _pollingTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            _pollingTimer.Tick += PollingTimer_Tick;

            // The first view is chosen in Loaded rather than here, since that choice awaits
            // network calls and touches the controls.
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// async void event handler. An empty VAT number counts as not configured, and any stored
        /// mode other than ModeDisplay opens the counter view.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            CaricaImpostazioniNeiCampi();

            if (!string.IsNullOrWhiteSpace(_settings.Piva))
            {
                AggiornaHeaderAzienda(_settings.RagioneSociale, _settings.Piva);
                
                if (_settings.ModoUtilizzo == AppSettings.ModeDisplay)
                {
                    await MostraVistaDisplayAsync();
                }
                else
                {
                    await MostraVistaSportelloAsync();
                }
            }
            else
            {
                MostraVistaImpostazioni();
            }
        }

        // --- CARICAMENTO IMPOSTAZIONI ---
        private void CaricaImpostazioniNeiCampi()
        {
            // The password goes into both the masked box and the plain text box, so toggling
            // visibility starts with the same value in each.
            TxtPivaInput.Text = _settings.Piva;
            TxtPasswordBox.Password = _settings.Password;
            TxtPasswordVisible.Text = _settings.Password;
            ChkRememberPassword.IsChecked = _settings.RememberPassword;
            TxtApiUrlInput.Text = _settings.ApiUrl;

            // Index 1 means display and index 0 means counter. BtnSalvaImpostazioni_Click maps the
            // index back with the same rule.
            if (_settings.ModoUtilizzo == AppSettings.ModeDisplay)
            {
                CmbModoUtilizzo.SelectedIndex = 1; // Display Digital Signage
            }
            else
            {
                CmbModoUtilizzo.SelectedIndex = 0; // Sportello / Operatore
            }
        }

        // --- AGGIORNAMENTO INTESTAZIONE ---
        private void AggiornaHeaderAzienda(string ragsoc, string piva)
        {
            // A blank company name falls back to a generic label, and a blank VAT number shows no
            // prefix at all.
            TxtRagioneSocialeHeader.Text = string.IsNullOrWhiteSpace(ragsoc) ? "Azienda Autenticata" : ragsoc;
            TxtPivaHeader.Text = string.IsNullOrWhiteSpace(piva) ? "" : "P.IVA: " + piva;
        }

        // --- GESTIONE VISTE ---
        private void NascondiTutteLeViste()
        {
            // Every Mostra* method calls this first and then makes exactly one view visible. This
            // also closes the info modal on every view change.
            ViewBancone.Visibility = Visibility.Collapsed;
            ViewLoginSportello.Visibility = Visibility.Collapsed;
            ViewDisplay.Visibility = Visibility.Collapsed;
            ViewImpostazioni.Visibility = Visibility.Collapsed;
            ModalInfoProgetto.Visibility = Visibility.Collapsed;
        }

        private void MostraVistaImpostazioni()
        {
            // Polling stops, but the session is kept, so going back to the counter view resumes
            // the same counter without a new login.
            _pollingTimer.Stop();
            NascondiTutteLeViste();
            
            TopHeaderBar.Visibility = Visibility.Visible;
            BottomFooterBar.Visibility = Visibility.Visible;

            // Same restore sequence as in ToggleFullScreen. The flag, the saved fields and the
            // button label must stay in step.
            if (_isFullScreen)
            {
                WindowStyle = _prevWindowStyle;
                WindowState = _prevWindowState;
                _isFullScreen = false;
                BtnNavFullScreen.Content = "⛶ F11";
            }

            ViewImpostazioni.Visibility = Visibility.Visible;
            TxtStatusFooter.Text = "Configurazione e Impostazioni";
        }

        private async System.Threading.Tasks.Task MostraVistaSportelloAsync()
        {
            NascondiTutteLeViste();

            // The counter view runs without header and footer bars. Its own buttons lead back to
            // settings.
            TopHeaderBar.Visibility = Visibility.Collapsed;
            BottomFooterBar.Visibility = Visibility.Collapsed;

            if (_isFullScreen)
            {
                WindowStyle = _prevWindowStyle;
                WindowState = _prevWindowState;
                _isFullScreen = false;
                BtnNavFullScreen.Content = "⛶ F11";
            }

            // With a session the dashboard is drawn at once instead of waiting for the first
            // two-second tick. Without one the login view shows the last counter name and awaits
            // the counter list.
            if (_currentSession != null)
            {
                ViewBancone.Visibility = Visibility.Visible;
                _pollingTimer.Start();
                AggiornaDatiBanconeGrafico();
                TxtStatusFooter.Text = "Operatore connesso: " + _currentSession.SportelloNome;
            }
            else
            {
                _pollingTimer.Stop();
                ViewLoginSportello.Visibility = Visibility.Visible;
                TxtNomeSportelloInput.Text = _settings.UltimoSportello;
                TxtStatusFooter.Text = "Selezione Sportello Operatore";
                
                await CaricaElencoSportelliAsync();
            }
        }

        private async System.Threading.Tasks.Task MostraVistaDisplayAsync()
        {
            // Polling stops but the session is kept, so a later switch back to the counter view
            // restarts the timer for the same counter.
            _pollingTimer.Stop();
            NascondiTutteLeViste();
            ViewDisplay.Visibility = Visibility.Visible;

            TopHeaderBar.Visibility = Visibility.Collapsed;
            BottomFooterBar.Visibility = Visibility.Collapsed;

            // Full screen is only entered when not already active, so the saved previous state is
            // never overwritten with the borderless one.
            if (!_isFullScreen)
            {
                _prevWindowState = WindowState;
                _prevWindowStyle = WindowStyle;
                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Maximized;
                _isFullScreen = true;
                BtnNavFullScreen.Content = "⛶ Esci Full";
            }

            // Awaited last so the views and window state are already set when media sync shows its
            // overlay.
            await InizializzaDisplayWebViewAsync();
        }

        // --- NAVIGAZIONE ---
        private void BtnNavDisplay_Click(object sender, RoutedEventArgs e)
        {
            // Without a VAT number neither the display nor the counter can work, so the user is
            // sent to settings instead.
            if (string.IsNullOrWhiteSpace(_settings.Piva))
            {
                MessageBox.Show("Configura prima la Partita IVA nelle impostazioni.", "Attenzione", MessageBoxButton.OK, MessageBoxImage.Warning);
                MostraVistaImpostazioni();
                return;
            }
            // The task is discarded, so the click handler returns while the view loads.
            _ = MostraVistaDisplayAsync();
        }

        private void BtnNavSportello_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_settings.Piva))
            {
                MessageBox.Show("Configura prima la Partita IVA e Password nelle impostazioni.", "Attenzione", MessageBoxButton.OK, MessageBoxImage.Warning);
                MostraVistaImpostazioni();
                return;
            }
            _ = MostraVistaSportelloAsync();
        }

        private void BtnNavImpostazioni_Click(object sender, RoutedEventArgs e)
        {
            MostraVistaImpostazioni();
        }

        // --- MODALE INFO ---
        private void BtnNavInfo_Click(object sender, RoutedEventArgs e)
        {
            // NascondiTutteLeViste also collapses this modal whenever the view changes.
            ModalInfoProgetto.Visibility = Visibility.Visible;
        }

        private void BtnChiudiInfo_Click(object sender, RoutedEventArgs e)
        {
            ModalInfoProgetto.Visibility = Visibility.Collapsed;
        }

        // --- FULLSCREEN ---
        private void ToggleFullScreen()
        {
            // Entering saves the current state and style, while leaving restores them. The view
            // methods and the Enter key repeat the leaving branch inline.
            if (!_isFullScreen)
            {
                _prevWindowState = WindowState;
                _prevWindowStyle = WindowStyle;
                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Maximized;
                _isFullScreen = true;
                BtnNavFullScreen.Content = "⛶ Esci Full";
            }
            else
            {
                WindowStyle = _prevWindowStyle;
                WindowState = _prevWindowState;
                _isFullScreen = false;
                BtnNavFullScreen.Content = "⛶ F11";
            }
        }

        private void BtnNavFullScreen_Click(object sender, RoutedEventArgs e)
        {
            ToggleFullScreen();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the display view works in two steps: the first press reveals the header and
            // footer and leaves full screen, and a second press, with the bars visible, opens
            // settings. Outside the display, Enter only leaves full screen. Otherwise it is not
            // handled and reaches the focused control.
            if (e.Key == Key.Enter)
            {
                if (ViewDisplay.Visibility == Visibility.Visible)
                {
                    if (TopHeaderBar.Visibility != Visibility.Visible)
                    {
                        TopHeaderBar.Visibility = Visibility.Visible;
                        BottomFooterBar.Visibility = Visibility.Visible;
                        if (_isFullScreen)
                        {
                            WindowStyle = _prevWindowStyle;
                            WindowState = _prevWindowState;
                            _isFullScreen = false;
                            BtnNavFullScreen.Content = "⛶ F11";
                        }
                    }
                    else
                    {
                        MostraVistaImpostazioni();
                    }
                    e.Handled = true;
                    return;
                }
                else if (_isFullScreen)
                {
                    ToggleFullScreen();
                    e.Handled = true;
                    return;
                }
            }
            else if (e.Key == Key.F11)
            {
                // F11 toggles full screen in every view and is marked handled so it is not routed
                // further.
                ToggleFullScreen();
                e.Handled = true;
            }
        }

        // --- VISIBILITÀ PASSWORD ---
        private void ChkShowPassword_Checked(object sender, RoutedEventArgs e)
        {
            // The value is copied before swapping boxes, so the newly shown box holds what was
            // typed in the hidden one.
            TxtPasswordVisible.Text = TxtPasswordBox.Password;
            TxtPasswordBox.Visibility = Visibility.Collapsed;
            TxtPasswordVisible.Visibility = Visibility.Visible;
        }

        private void ChkShowPassword_Unchecked(object sender, RoutedEventArgs e)
        {
            // Copies back the other way. GetCurrentPassword reads whichever box is active, so both
            // stay usable.
            TxtPasswordBox.Password = TxtPasswordVisible.Text;
            TxtPasswordVisible.Visibility = Visibility.Collapsed;
            TxtPasswordBox.Visibility = Visibility.Visible;
        }

        private void BtnResetApiUrl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only fills the field with the built-in default. Nothing is stored until settings are
            // saved.
            TxtApiUrlInput.Text = "https://www.queue-service.example/elimina_code/public/api/app_sportello.php";
        }

        private string GetCurrentPassword()
        {
            // Picks the box that is currently visible, because edits made there are not mirrored
            // into the other box until the checkbox changes.
            return ChkShowPassword.IsChecked == true ? TxtPasswordVisible.Text : TxtPasswordBox.Password;
        }

        // --- VERIFICA E SALVATAGGIO ---
        private async void BtnVerificaCredenziali_Click(object sender, RoutedEventArgs e)
        {
            // Checks the typed VAT number, password and URL with a temporary client, so an unsaved
            // URL can be tested without touching _apiClient. On success the result's Data is taken
            // as the company name. It is kept in memory and in the header but not written to disk
            // here.
            string piva = TxtPivaInput.Text.Trim();
            string psw = GetCurrentPassword();
            string apiUrl = TxtApiUrlInput.Text.Trim();

            if (string.IsNullOrWhiteSpace(piva) || string.IsNullOrWhiteSpace(psw))
            {
                TxtStatusImpostazioni.Text = "Inserisci Partita IVA e Password Amministratore.";
                TxtStatusImpostazioni.Foreground = (Brush)FindResource("DangerRed");
                TxtStatusImpostazioni.Visibility = Visibility.Visible;
                return;
            }

            // Disabled during the await so repeated clicks cannot start overlapping checks.
            BtnVerificaCredenziali.IsEnabled = false;
            TxtStatusImpostazioni.Text = "Verifica credenziali in corso sul server...";
            TxtStatusImpostazioni.Foreground = (Brush)FindResource("PrimaryGold");
            TxtStatusImpostazioni.Visibility = Visibility.Visible;

            ApiClient tempClient = new ApiClient(apiUrl);
            ApiResult<string> result = await tempClient.AdminLoginAsync(piva, psw);

            BtnVerificaCredenziali.IsEnabled = true;

            if (result.Success)
            {
                // A successful login with no name still gets a placeholder, so the header never
                // falls back to the generic label.
                string rag = !string.IsNullOrWhiteSpace(result.Data) ? result.Data : "Azienda Connessa";
                _settings.RagioneSociale = rag;
                AggiornaHeaderAzienda(rag, piva);

                TxtStatusImpostazioni.Text = "Credenziali valide! Azienda: " + rag;
                TxtStatusImpostazioni.Foreground = (Brush)FindResource("SuccessGreen");
            }
            else
            {
                TxtStatusImpostazioni.Text = string.IsNullOrWhiteSpace(result.Message) ? "Errore di verifica credenziali." : result.Message;
                TxtStatusImpostazioni.Foreground = (Brush)FindResource("DangerRed");
            }
        }

        private async void BtnSalvaImpostazioni_Click(object sender, RoutedEventArgs e)
        {
            // Only the VAT number is required. When a password is present, a login check refreshes
            // the company name, but a failed check does not stop the save.
            string piva = TxtPivaInput.Text.Trim();
            string psw = GetCurrentPassword();
            string apiUrl = TxtApiUrlInput.Text.Trim();

            if (string.IsNullOrWhiteSpace(piva))
            {
                MessageBox.Show("Inserisci la Partita IVA.", "Campo obbligatorio", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            BtnSalvaImpostazioni.IsEnabled = false;
            TxtStatusFooter.Text = "Salvataggio impostazioni...";

            ApiClient tempClient = new ApiClient(apiUrl);
            if (!string.IsNullOrWhiteSpace(psw))
            {
                ApiResult<string> loginCheck = await tempClient.AdminLoginAsync(piva, psw);
                if (loginCheck.Success && !string.IsNullOrWhiteSpace(loginCheck.Data))
                {
                    _settings.RagioneSociale = loginCheck.Data;
                }
            }

            _settings.Piva = piva;
            // The password is stored only when remember is checked, and an empty value is stored
            // otherwise. An empty stored password also skips the automatic admin logins in
            // CaricaElencoSportelliAsync.
            _settings.Password = ChkRememberPassword.IsChecked == true ? psw : "";
            _settings.RememberPassword = ChkRememberPassword.IsChecked == true;
            _settings.ApiUrl = apiUrl;
            // Only ModeDisplay selects the kiosk mode. Any other stored value opens the
            // counter view.
            _settings.ModoUtilizzo = CmbModoUtilizzo.SelectedIndex == 1 ? AppSettings.ModeDisplay : AppSettings.ModeSportello;

            // Written to disk before switching views, so the new mode and URL survive a restart
            // even if the next view fails to load.
            _settings.Save();
            // The shared client takes the new URL only now. The checks above used a separate
            // client.
            _apiClient.ApiUrl = apiUrl;
            AggiornaHeaderAzienda(_settings.RagioneSociale, _settings.Piva);

            // Re-enabled before the view switch, so the button is usable again when the user
            // returns to settings.
            BtnSalvaImpostazioni.IsEnabled = true;
            
            if (_settings.ModoUtilizzo == AppSettings.ModeDisplay)
            {
                await MostraVistaDisplayAsync();
            }
            else
            {
                await MostraVistaSportelloAsync();
            }
        }

        // --- SELEZIONE SPORTELLO ---
        private async System.Threading.Tasks.Task CaricaElencoSportelliAsync(bool forceReload = false)
        {
            // Hides any old error and shows the loading panel before the first await, so the user
            // sees progress during the network calls.
            TxtErrorLoginSportello.Visibility = Visibility.Collapsed;
            PanelCaricamentoSportelli.Visibility = Visibility.Visible;
            TxtStatusCaricamentoSportelli.Text = "Attesa caricamento sportelli... ⏳";

            // The VAT number comes from settings first, then from the form field, and finally from
            // a fresh load of the settings file.
            string piva = !string.IsNullOrWhiteSpace(_settings.Piva) ? _settings.Piva.Trim() : TxtPivaInput.Text.Trim();
            
            // Reload del file su disco se la partita IVA è ancora mancante
            if (string.IsNullOrWhiteSpace(piva))
            {
                _settings = AppSettings.Load();
                piva = _settings.Piva.Trim();
            }

            if (string.IsNullOrWhiteSpace(piva))
            {
                PanelCaricamentoSportelli.Visibility = Visibility.Collapsed;
                TxtErrorLoginSportello.Text = "Configura prima la Partita IVA nelle impostazioni.";
                TxtErrorLoginSportello.Visibility = Visibility.Visible;
                return;
            }

            // Se l'URL API è configurato, aggiorniamo il client prima della richiesta
            if (!string.IsNullOrWhiteSpace(_settings.ApiUrl))
            {
                // Applies the stored URL so that list requests follow the saved configuration even
                // if the client was built with an older value.
                _apiClient.ApiUrl = _settings.ApiUrl.Trim();
            }

            // Tentativo di pre-caricamento della ragione sociale (ottimistico)
            if (!string.IsNullOrWhiteSpace(_settings.Password))
            {
                // Only refreshes the company name. A failed login here is ignored and the list
                // request still goes ahead.
                ApiResult<string> adminCheck = await _apiClient.AdminLoginAsync(piva, _settings.Password);
                if (adminCheck.Success && !string.IsNullOrWhiteSpace(adminCheck.Data))
                {
                    _settings.RagioneSociale = adminCheck.Data;
                    AggiornaHeaderAzienda(_settings.RagioneSociale, _settings.Piva);
                }
            }

            // First attempt without an admin login. The result is checked for null because the
            // retry condition below tests it.
            ApiResult<List<SportelloItem>> result = await _apiClient.ListSportelliAsync(piva);

            // Fallback robusto: se il caricamento pubblico fallisce o restituisce una lista vuota e abbiamo una password,
            // effettuiamo il login amministrativo e ripetiamo la richiesta
            if ((result == null || !result.Success || result.Data == null || result.Data.Count == 0) && !string.IsNullOrWhiteSpace(_settings.Password))
            {
                // Retry path. For example, the first request succeeds with zero items and a
                // password is stored, so an admin login runs and the list is requested once more.
                // Without a stored password the first result stands, and if the admin login fails
                // the first result is kept.
                ApiResult<string> adminLogin = await _apiClient.AdminLoginAsync(piva, _settings.Password);
                if (adminLogin.Success)
                {
                    if (!string.IsNullOrWhiteSpace(adminLogin.Data))
                    {
                        _settings.RagioneSociale = adminLogin.Data;
                        AggiornaHeaderAzienda(_settings.RagioneSociale, _settings.Piva);
                    }
                    result = await _apiClient.ListSportelliAsync(piva);
                }
            }

            // Loading ends here on both the success and the error paths.
            PanelCaricamentoSportelli.Visibility = Visibility.Collapsed;

            if (result != null && result.Success && result.Data != null && result.Data.Count > 0)
            {
                // Success needs a non-empty list. An empty list falls into the error branch with
                // its retry hint.
                ListSportelliDisponibili.ItemsSource = result.Data;
                
                // Seleziona l'ultimo sportello usato, se presente
                if (!string.IsNullOrWhiteSpace(_settings.UltimoSportello))
                {
                    // The last used counter is matched case-insensitively. Selecting it also
                    // raises SelectionChanged, which writes the same name into the text box.
                    var match = result.Data.Find(s => s.Nome.Equals(_settings.UltimoSportello, StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                    {
                        ListSportelliDisponibili.SelectedItem = match;
                        TxtNomeSportelloInput.Text = match.Nome;
                    }
                }
            }
            else
            {
                // Clears any list from an earlier load, so a failed reload does not leave stale
                // entries.
                ListSportelliDisponibili.ItemsSource = null;
                // The server's message is shown when there is one, otherwise a generic one, and
                // the reload hint is always appended.
                string msg = result != null && !string.IsNullOrWhiteSpace(result.Message) 
                    ? result.Message 
                    : "Nessuno sportello trovato o errore di connessione.";
                TxtErrorLoginSportello.Text = msg + " (Premi 'Ricarica' per riprovare)";
                TxtErrorLoginSportello.Visibility = Visibility.Visible;
            }
        }

        private async void BtnRicaricaSportelli_Click(object sender, RoutedEventArgs e)
        {
            // Called from the reload button with true.
            await CaricaElencoSportelliAsync(true);
        }

        private void ListSportelliDisponibili_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection fills the name box, but the login uses whatever the box holds, so a
            // typed name also works.
            if (ListSportelliDisponibili.SelectedItem is SportelloItem selected)
            {
                TxtNomeSportelloInput.Text = selected.Nome;
            }
        }

        private async void BtnEntraSportello_Click(object sender, RoutedEventArgs e)
        {
            // The name is taken from the text box and trimmed, so a selection followed by an edit
            // logs in with the edited text.
            string nomeSportello = TxtNomeSportelloInput.Text.Trim();
            if (string.IsNullOrWhiteSpace(nomeSportello))
            {
                TxtErrorLoginSportello.Text = "Digita o seleziona il nome dello sportello.";
                TxtErrorLoginSportello.Visibility = Visibility.Visible;
                return;
            }

            BtnEntraSportello.IsEnabled = false;
            TxtErrorLoginSportello.Visibility = Visibility.Collapsed;
            TxtStatusFooter.Text = "Accesso allo sportello '" + nomeSportello + "' in corso...";

            // Logs in with the stored VAT number, not the form field, so unsaved edits in settings
            // have no effect here.
            ApiResult<SportelloSession> result = await _apiClient.LoginSportelloAsync(_settings.Piva, nomeSportello);

            BtnEntraSportello.IsEnabled = true;

            // On success the session, the last counter name and any company name from the server
            // are kept and saved. The counter view then shows the dashboard and starts polling.
            if (result.Success && result.Data != null)
            {
                _currentSession = result.Data;
                _settings.UltimoSportello = nomeSportello;
                
                if (!string.IsNullOrWhiteSpace(_currentSession.RagioneSociale))
                {
                    _settings.RagioneSociale = _currentSession.RagioneSociale;
                    AggiornaHeaderAzienda(_settings.RagioneSociale, _settings.Piva);
                }
                
                _settings.Save();
                await MostraVistaSportelloAsync();
            }
            else
            {
                // A failure keeps the login view, shows the server's message or a generic one, and
                // leaves the session null.
                TxtErrorLoginSportello.Text = string.IsNullOrWhiteSpace(result.Message) ? "Impossibile accedere allo sportello selezionato." : result.Message;
                TxtErrorLoginSportello.Visibility = Visibility.Visible;
                TxtStatusFooter.Text = "Errore accesso sportello.";
            }
        }

        private async void BtnCambiaSportello_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the session makes MostraVistaSportelloAsync show the login view and reload
            // the counter list.
            _pollingTimer.Stop();
            _currentSession = null;
            await MostraVistaSportelloAsync();
        }

        // --- FINESTRA IN PRIMO PIANO ---
        private void BtnTopMost_Click(object sender, RoutedEventArgs e)
        {
            // Toggles always-on-top, and the button colours show the current state.
            Topmost = !Topmost;
            if (Topmost)
            {
                BtnTopMost.Background = (Brush)FindResource("PrimaryGold");
                BtnTopMost.Foreground = Brushes.Black;
            }
            else
            {
                BtnTopMost.Background = Brushes.Transparent;
                BtnTopMost.Foreground = Brushes.White;
            }
        }

        private void BtnSportelloSettings_Click(object sender, RoutedEventArgs e)
        {
            // Opens settings without clearing the session, like the login view's settings button
            // below.
            MostraVistaImpostazioni();
        }

        private void BtnLoginSportelloSettings_Click(object sender, RoutedEventArgs e)
        {
            MostraVistaImpostazioni();
        }

        // --- DASHBOARD BANCONE ---
        private void AggiornaDatiBanconeGrafico()
        {
            // Returns without a session, which also covers ticks that arrive after a counter
            // change.
            if (_currentSession == null) return;

            // Manual counters get a suffix after the department names, and their queue length is
            // shown as free instead of a count.
            string suffissoManuale = _currentSession.IsManuale ? " [MANUALE]" : "";
            TxtBanconeReparto.Text = _currentSession.RepartoNome + " - " + _currentSession.SottoRepartoNome + suffissoManuale;
            TxtBanconeSportello.Text = _currentSession.SportelloNome;
            // Both numbers carry the counter's letter prefix, for example "A 12".
            TxtNumeroChiamato.Text = $"{_currentSession.Sigla} {_currentSession.NumeroAttuale}";
            TxtUltimoRichiesto.Text = $"{_currentSession.Sigla} {_currentSession.UltimoRichiesto}";

            if (_currentSession.IsManuale)
            {
                TxtInAttesa.Text = "Libero (Manuale)";
            }
            else
            {
                // Waiting equals last requested minus current, clamped at zero. For example,
                // current 12 and last 15 show 3, while current 20 and last 18 show 0 instead of
                // -2.
                int attesa = Math.Max(0, _currentSession.UltimoRichiesto - _currentSession.NumeroAttuale);
                TxtInAttesa.Text = attesa.ToString();
            }
        }

        private async void PollingTimer_Tick(object? sender, EventArgs e)
        {
            // Ticks are skipped while a plus, minus or reset is running, and a reply is dropped
            // when an action started or the counter changed while it was awaited. A status reply
            // could otherwise overwrite the counters that the action returns.
            if (_currentSession == null || _isActionInProgress) return;
            // The session reference and the action count are captured before the await. The
            // session comparison after it detects a counter change or logout while the call was
            // pending.
            SportelloSession session = _currentSession;
            int azioniAvviate = _azioniAvviate;

            ApiResult<(int numeroAttuale, int ultimoRichiesto, string sigla, string stato, bool isManuale)> result =
                await _apiClient.ExecuteActionAsync("status", _currentSession.Piva, _currentSession.SportelloId);

            if (result.Success && session == _currentSession && azioniAvviate == _azioniAvviate)
            {
                // Only the two counters are always taken from the reply. Prefix and state change
                // only when the reply gives non-blank values.
                _currentSession.NumeroAttuale = result.Data.numeroAttuale;
                _currentSession.UltimoRichiesto = result.Data.ultimoRichiesto;
                
                if (!string.IsNullOrWhiteSpace(result.Data.sigla)) _currentSession.Sigla = result.Data.sigla;
                if (!string.IsNullOrWhiteSpace(result.Data.stato)) _currentSession.Stato = result.Data.stato;

                AggiornaDatiBanconeGrafico();
                // Each applied tick stamps the local time, so the footer shows when the counters
                // were last confirmed.
                TxtStatusFooter.Text = $"Sincronizzato alle {DateTime.Now:HH:mm:ss}";
            }
        }

        private async System.Threading.Tasks.Task EseguiChiamataAsync(string actionName)
        {
            // Also blocks a second action while one is pending, because the buttons stay clickable
            // until the line below disables them.
            if (_currentSession == null || _isActionInProgress) return;

            // The flag and counter change before the await, so a tick already waiting for its
            // reply will discard it.
            _isActionInProgress = true;
            _azioniAvviate++;
            SportelloSession session = _currentSession;
            BtnPlus.IsEnabled = false;
            BtnMinus.IsEnabled = false;
            BtnReset.IsEnabled = false;

            ApiResult<(int numeroAttuale, int ultimoRichiesto, string sigla, string stato, bool isManuale)> result =
                await _apiClient.ExecuteActionAsync(actionName, _currentSession.Piva, _currentSession.SportelloId);

            // Buttons and flag are restored before the result is checked, so a failure still
            // leaves the counter usable.
            BtnPlus.IsEnabled = true;
            BtnMinus.IsEnabled = true;
            BtnReset.IsEnabled = true;
            _isActionInProgress = false;

            // A counter left while the call was awaited gets no update.
            if (result.Success && session == _currentSession)
            {
                // Applies the counters returned by the action itself, then uses the same non-blank
                // rule for prefix and state as the polling tick.
                _currentSession.NumeroAttuale = result.Data.numeroAttuale;
                _currentSession.UltimoRichiesto = result.Data.ultimoRichiesto;

                if (!string.IsNullOrWhiteSpace(result.Data.sigla)) _currentSession.Sigla = result.Data.sigla;
                if (!string.IsNullOrWhiteSpace(result.Data.stato)) _currentSession.Stato = result.Data.stato;

                AggiornaDatiBanconeGrafico();
                TxtStatusFooter.Text = $"Chiamata effettuata alle {DateTime.Now:HH:mm:ss}";
            }
            else if (!result.Success)
            {
                // Only failures report. A success that arrives for a counter already left is
                // dropped without a message.
                MessageBox.Show(result.Message, "Errore", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void BtnPlus_Click(object sender, RoutedEventArgs e)
        {
            // Plus and minus are sent at once. Only reset asks for confirmation first.
            await EseguiChiamataAsync("plus");
        }

        private async void BtnMinus_Click(object sender, RoutedEventArgs e)
        {
            await EseguiChiamataAsync("minus");
        }

        private async void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            // Needed because the confirmation text reads the counter name.
            if (_currentSession == null) return;

            var confirm = MessageBox.Show(
                $"Sei sicuro di voler azzerare la numerazione per lo sportello '{_currentSession.SportelloNome}'?\nI contatori attuali verranno riportati a zero.",
                "Conferma Reset Coda",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer other than Yes leaves the counters untouched.
            if (confirm == MessageBoxResult.Yes)
            {
                await EseguiChiamataAsync("reset");
            }
        }

        // --- MODALITA DISPLAY (WEBVIEW2 PULITA) ---
        private async System.Threading.Tasks.Task InizializzaDisplayWebViewAsync()
        {
            // Any exception in these steps shows the fallback panel instead of the browser.
            try
            {
                string baseUri = _settings.ApiUrl;
                // The base is everything before "/public/api/". A match at position 0, or no
                // match, keeps the whole URL without trailing slashes. For example, a URL of the
                // form base/public/api/app_sportello.php gives base, and the page becomes
                // base/public/display.php?piva= followed by the escaped VAT number.
                int idx = baseUri.IndexOf("/public/api/", StringComparison.OrdinalIgnoreCase);
                if (idx > 0)
                {
                    baseUri = baseUri.Substring(0, idx);
                }
                else
                {
                    baseUri = baseUri.TrimEnd('/');
                }

                string displayUri = $"{baseUri}/public/display.php?piva={Uri.EscapeDataString(_settings.Piva)}";

                // The environment is created only on the first visit, with its user data under the
                // temp folder. Later visits reuse the existing core.
                if (DisplayWebView.CoreWebView2 == null)
                {
                    string userDataFolder = Path.Combine(Path.GetTempPath(), "SyveZo_WebView2");
                    CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                    await DisplayWebView.EnsureCoreWebView2Async(env);
                }

                if (DisplayWebView.CoreWebView2 != null)
                {
                    // Status bar and dev tools are turned off for kiosk use.
                    DisplayWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                    DisplayWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;

                    if (!_isWebViewFilterRegistered)
                    {
                        _isWebViewFilterRegistered = true;
                        // The "*" filter for all contexts sends every request through the handler.
                        // The handler itself decides which requests to answer from the cache.
                        DisplayWebView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                        DisplayWebView.CoreWebView2.WebResourceRequested += DisplayWebView_WebResourceRequested;
                    }
                }

                // Nascondiamo il pannello di fallback: apriamo direttamente display.php
                DisplayFallbackPanel.Visibility = Visibility.Collapsed;
                // Made visible before the sync so that the sync overlay appears over the display
                // area.
                DisplayWebView.Visibility = Visibility.Visible;

                // Sincronizza e scarica i media con controllo della dimensione
                await SincronizzaMediaDisplayAsync(baseUri);

                // Caricamento diretto, forzando il reload se l'URL è identico
                if (DisplayWebView.Source != null && DisplayWebView.Source.AbsoluteUri.Equals(displayUri, StringComparison.OrdinalIgnoreCase))
                {
                    // The match is case-insensitive on the absolute address, and in that case the
                    // page is reloaded rather than navigated again.
                    DisplayWebView.CoreWebView2?.Reload();
                }
                else
                {
                    DisplayWebView.Source = new Uri(displayUri);
                }
            }
            catch
            {
                // Any failure above, including environment creation or a media sync error that
                // escapes, hides the browser and shows the fallback panel.
                DisplayWebView.Visibility = Visibility.Collapsed;
                DisplayFallbackPanel.Visibility = Visibility.Visible;
            }
        }

        private void DisplayWebView_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            try
            {
                // Only requests whose URL contains "/assets/" followed by the current VAT number
                // and a slash are answered. Leaving e.Response unset lets every other request go
                // to the network as usual.
                string requestUri = e.Request.Uri;
                if (string.IsNullOrWhiteSpace(_settings.Piva)) return;

                // Controlliamo se la richiesta riguarda una risorsa della nostra azienda corrente
                if (requestUri.IndexOf("/assets/" + _settings.Piva + "/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Only the last path segment is used, so assets in subfolders map to the same
                    // flat cache name.
                    string fileName = Path.GetFileName(new Uri(requestUri).LocalPath);
                    if (string.IsNullOrEmpty(fileName)) return;

                    // Same folder layout as SincronizzaMediaDisplayAsync, so a synced file is
                    // found here by its name alone.
                    string cacheFile = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "SyveZo", "DisplayCache", _settings.Piva, fileName);

                    // Serviamo il file locale esclusivamente se esiste e ha dimensione > 0 (validazione file intero)
                    if (File.Exists(cacheFile) && new FileInfo(cacheFile).Length > 0)
                    {
                        string ext = Path.GetExtension(cacheFile).ToLowerInvariant();
                        // The content type comes from the extension. Unknown extensions are sent
                        // as a generic binary type.
                        string contentType = ext switch
                        {
                            ".mp4" => "video/mp4",
                            ".jpg" or ".jpeg" => "image/jpeg",
                            ".png" => "image/png",
                            ".gif" => "image/gif",
                            ".webp" => "image/webp",
                            _ => "application/octet-stream"
                        };

                        // By default the whole file is sent, from byte 0 to the last byte.
                        long fileSize = new FileInfo(cacheFile).Length;
                        long start = 0;
                        long end = fileSize - 1;
                        bool isRange = false;

                        // Supportiamo le richieste di HTTP Byte Range (fondamentale per feed video continui!)
                        if (ext == ".mp4" && e.Request.Headers.Contains("Range"))
                        {
                            string rangeHeader = e.Request.Headers.GetHeader("Range");
                            if (!string.IsNullOrEmpty(rangeHeader) && rangeHeader.StartsWith("bytes="))
                            {
                                // For example, "bytes=100-199" gives start 100 and end 199. With
                                // "bytes=100-" the empty end fails to parse and stays at the last
                                // byte.
                                string[] parts = rangeHeader.Substring(6).Split('-');
                                if (long.TryParse(parts[0], out long s)) start = s;
                                if (parts.Length > 1 && long.TryParse(parts[1], out long en)) end = en;
                                isRange = true;
                            }
                        }

                        // The stream is handed to the response object rather than read here.
                        // FileShare.Read lets other readers open the same file at the same time.
                        FileStream fs = new FileStream(cacheFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                        
                        // A range starting inside the file gets 206 Partial Content. For example,
                        // a 1000-byte file with "bytes=900-" seeks to 900 with a chunk of min(100,
                        // 100) = 100 bytes. Any other case falls back to the full 200 response.
                        if (isRange && start < fileSize)
                        {
                            fs.Seek(start, SeekOrigin.Begin);
                            long chunkSize = Math.Min(end - start + 1, fileSize - start);
                            string rangeHeaders = $"Content-Type: {contentType}\r\nAccess-Control-Allow-Origin: *\r\nAccept-Ranges: bytes\r\nContent-Range: bytes {start}-{end}/{fileSize}\r\nContent-Length: {chunkSize}";
                            e.Response = DisplayWebView.CoreWebView2.Environment.CreateWebResourceResponse(fs, 206, "Partial Content", rangeHeaders);
                        }
                        else
                        {
                            // Full responses also carry a long max-age, so the browser may keep
                            // the file in its own cache.
                            string standardHeaders = $"Content-Type: {contentType}\r\nAccess-Control-Allow-Origin: *\r\nAccept-Ranges: bytes\r\nContent-Length: {fileSize}\r\nCache-Control: public, max-age=31536000";
                            e.Response = DisplayWebView.CoreWebView2.Environment.CreateWebResourceResponse(fs, 200, "OK", standardHeaders);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignora gli errori di interception per non corrompere il caricamento del browser
            }
        }

        /// <summary>
        /// Asks the server for a JSON object whose "files" array lists filename, url and size.
        /// Files that are missing or have the wrong size are downloaded, and local files the server
        /// no longer lists are removed. A failure in listing ends the sync quietly, and the overlay
        /// is always hidden at the end.
        /// </summary>
        private async System.Threading.Tasks.Task SincronizzaMediaDisplayAsync(string baseUri)
        {
            if (string.IsNullOrWhiteSpace(_settings.Piva)) return;

            string cacheDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SyveZo", "DisplayCache", _settings.Piva);
            
            // Created before the try block, so the folder exists even when the server cannot be
            // reached.
            Directory.CreateDirectory(cacheDir);

            try
            {
                string getMediaUri = $"{baseUri}/public/api/get_display_media.php?piva={Uri.EscapeDataString(_settings.Piva)}";

                using HttpClient client = new HttpClient();
                // One client and one 20-second timeout serve both the listing and every download.
                client.Timeout = TimeSpan.FromSeconds(20);
                string jsonResp = await client.GetStringAsync(getMediaUri);

                using JsonDocument doc = JsonDocument.Parse(jsonResp);
                var root = doc.RootElement;
                // A missing or non-array "files" entry returns at once, so local files are neither
                // downloaded nor deleted.
                if (!root.TryGetProperty("files", out var filesArr) || filesArr.ValueKind != JsonValueKind.Array)
                    return;

                HashSet<string> activeServerFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                List<(string filename, string url, long size)> remoteFilesList = new List<(string, string, long)>();

                foreach (var item in filesArr.EnumerateArray())
                {
                    // Entries without a filename or url are skipped, and a missing size counts as
                    // 0. A size that is not a number throws and ends the whole sync through the
                    // outer catch.
                    string filename = item.TryGetProperty("filename", out var v1) ? v1.GetString() : null;
                    string url = item.TryGetProperty("url", out var v2) ? v2.GetString() : null;
                    long size = item.TryGetProperty("size", out var v3) ? v3.GetInt64() : 0;

                    // Names that resolve outside the cache folder are left out of both the
                    // download list and the set of kept names.
                    if (!string.IsNullOrEmpty(filename) && !string.IsNullOrEmpty(url)
                        && IsPathInsideFolder(cacheDir, Path.Combine(cacheDir, filename)))
                    {
                        remoteFilesList.Add((filename, url, size));
                        activeServerFiles.Add(filename);
                    }
                }

                // Individuazione file mancanti o corrotti (dimensione difforme)
                var filesToDownload = new List<(string filename, string url, long size)>();
                foreach (var rem in remoteFilesList)
                {
                    string localPath = Path.Combine(cacheDir, rem.filename);
                    var localInfo = new FileInfo(localPath);
                    
                    // For example, a server size of 5000 bytes against a local file of 4800
                    // triggers a new download. A size of 0 means only a missing file is
                    // downloaded.
                    bool needsDownload = !localInfo.Exists || 
                                         (rem.size > 0 && localInfo.Length != rem.size);
                                         
                    if (needsDownload)
                    {
                        filesToDownload.Add(rem);
                    }
                }

                // Mostriamo l'overlay di caricamento discreto se ci sono file da scaricare
                if (filesToDownload.Count > 0)
                {
                    // The overlay is shown only when at least one file is actually downloaded.
                    DisplaySyncOverlay.Visibility = Visibility.Visible;
                    
                    for (int i = 0; i < filesToDownload.Count; i++)
                    {
                        var file = filesToDownload[i];
                        // The progress text counts from 1, for example "(2/5)" for the second of
                        // five files.
                        TxtDisplaySyncStatus.Text = $"Download contenuti ({i + 1}/{filesToDownload.Count}): {file.filename}...";
                        
                        string localPath = Path.Combine(cacheDir, file.filename);
                        // Each file is written to a ".tmp" copy first and moved into place only
                        // after a complete copy. The request handler serves only the final name,
                        // so it never sees a partial file.
                        string tempPath = localPath + ".tmp";

                        // Scarichiamo prima in .tmp e solo alla fine completo spostiamo in locale
                        try
                        {
                            // ResponseHeadersRead lets the body stream straight to disk instead of
                            // being buffered in memory first.
                            using var response = await client.GetAsync(file.url, HttpCompletionOption.ResponseHeadersRead);
                            response.EnsureSuccessStatusCode();
                            
                            using Stream stream = await response.Content.ReadAsStreamAsync();
                            using (FileStream fs = File.Create(tempPath))
                            {
                                await stream.CopyToAsync(fs);
                            }
                            
                            // File scaricato per intero: eliminiamo la vecchia versione locale e rinominiamo
                            if (File.Exists(localPath))
                            {
                                // The old file is deleted first because File.Move without an
                                // overwrite flag throws when the target exists.
                                File.Delete(localPath);
                            }
                            File.Move(tempPath, localPath);
                        }
                        catch (Exception)
                        {
                            // Se fallisci, puliamo il file .tmp incompleto per garantire che venga riscaricato integralmente la prossima volta
                            if (File.Exists(tempPath))
                            {
                                // A failure affects only this file. The partial ".tmp" is removed
                                // and the loop moves on to the next download.
                                try { File.Delete(tempPath); } catch { }
                            }
                        }
                    }
                }

                // Pulizia dei media non più esistenti sul server
                string[] localFiles = Directory.GetFiles(cacheDir);
                // Runs even after failed downloads. Names are compared case-insensitively, and
                // ".tmp" files are never deleted here.
                foreach (var local in localFiles)
                {
                    string shortName = Path.GetFileName(local);
                    // Evitiamo di cancellare i file temporanei
                    if (!activeServerFiles.Contains(shortName) && !shortName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(local); } catch { }
                    }
                }
            }
            catch (Exception)
            {
                // Silenzioso: in caso di errore di rete i media vengono caricati direttamente dal server
            }
            finally
            {
                // Runs on every exit path, including the early return when "files" is missing.
                DisplaySyncOverlay.Visibility = Visibility.Collapsed;
            }
        }

        private static bool IsPathInsideFolder(string folder, string path)
        {
            try
            {
                // Both paths are made absolute, and a trailing separator is added so that a folder
                // named "Cache" does not match a path inside "Cache2". For example, "..\other.mp4"
                // resolves outside the folder and gives false. Any path error also gives false.
                string baseFull = Path.GetFullPath(folder);
                if (!baseFull.EndsWith(Path.DirectorySeparatorChar))
                {
                    baseFull += Path.DirectorySeparatorChar;
                }
                string full = Path.GetFullPath(path);
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void BtnExitDisplayFloating_MouseEnter(object sender, MouseEventArgs e)
        {
            // The floating exit button stays at 0.25 opacity and is fully visible only while the
            // mouse is over it.
            BtnExitDisplayFloating.Opacity = 1.0;
        }

        private void BtnExitDisplayFloating_MouseLeave(object sender, MouseEventArgs e)
        {
            BtnExitDisplayFloating.Opacity = 0.25;
        }

        private void BtnExitDisplayFloating_Click(object sender, RoutedEventArgs e)
        {
            // Settings also leaves full screen and shows the header and footer again.
            MostraVistaImpostazioni();
        }

        private void BtnDownloadWebView2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The link opens through the shell in the default browser. Any failure to start it
                // is ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                    UseShellExecute = true
                });
            }
            catch { }
        }
    }
}
