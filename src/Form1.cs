/*
 * Runs the launcher window, which moves from a sign-in panel to a game panel holding an embedded
 * WebView2 browser and back again. Login sends the credentials to the configured auth endpoint.
 * After a successful sign-in it keeps the password encrypted with DPAPI for the current Windows
 * user, and OpenGame builds a fresh browser with the session cookie injected. The field
 * gameGeneration is bumped by every OpenGame and Logout, and IsCurrentView compares against it so
 * that callbacks and awaits from a replaced browser stop quietly. Crashes and auth redirects go
 * through RecoverGameAsync, which reuses the stored secret via RenewSession. The busy and
 * recovering flags keep user actions and recovery from overlapping.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using DiscordRPC;
using Newtonsoft.Json.Linq;
using System.IO;
using Button = System.Windows.Forms.Button;

namespace GarbeZa
{
    public class Form1 : Form
    {
        /// <summary>
        /// The game panel's contents, including top, are rebuilt on every OpenGame, while login is
        /// built once in BuildLogin.
        /// </summary>
        Panel login, game, top;
        TextBox username, password;
        Label status, identity;
        Button enter;
        WebView2 player;
        DiscordRpcClient discord;
        JObject config;
        /// <summary>
        /// busy is set during sign-in, manual refresh and automatic recovery, and the close,
        /// refresh and cookie actions refuse to run while it is true. recovering stops a second
        /// recovery from starting while one is already running.
        /// </summary>
        bool busy, recovering;
        /// <summary>
        /// Each OpenGame takes a new value and Logout also increments it, so any handler that
        /// captured an older value is stale.
        /// </summary>
        int gameGeneration;
        Label recoveryNotice;
        readonly RecoveryBudget recoveryBudget = new RecoveryBudget();
        Rectangle normalBounds;
        bool fullscreen;
        /// <summary>
        /// Holds DPAPI-protected password bytes, never the plain password, and is zeroed before
        /// being replaced or dropped.
        /// </summary>
        byte[] refreshSecret;
        string refreshUser;
        /// <summary>
        /// Extra zoom added on top of the fit-to-window scale. It ranges from -0.6 to 0.75, and 0
        /// means fit only.
        /// </summary>
        double zoom;
        readonly Color ink = Color.FromArgb(12,18,34), muted = Color.FromArgb(148,163,184), gold = Color.FromArgb(255,194,75);

        public Form1()
        {
            Text="KokoTank Launcher v3.4"; StartPosition=FormStartPosition.CenterScreen; ClientSize=new Size(1120,720); MinimumSize=new Size(1000,680);
            BackColor=ink; ForeColor=Color.White; Font=new Font("Segoe UI",10);
            Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // launcher.json is read once at construction, so a missing or malformed file makes the
            // constructor throw before any UI exists.
            config=JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"launcher.json")));
            BuildLogin();
            game=new Panel{Dock=DockStyle.Fill,Visible=false,BackColor=ink}; Controls.Add(game);
            // KeyPreview lets the form see F11 before the focused child control does.
            KeyPreview=true; KeyDown+=(s,e)=>{if(e.KeyCode==Keys.F11){ToggleFullscreen();e.Handled=true;}};
            FormClosing+=(s,e)=>{if(busy){e.Cancel=true;return;}player?.Dispose();discord?.Dispose();};
            // Discord is connected only after the window is first shown. Any failure leaves
            // discord null, which makes SetPresence do nothing.
            Shown+=(s,e)=>{InitDiscord();};
        }

        Label LabelAt(Control parent,string text,int x,int y,int width,int height,float size,Color color,bool bold=false)
        {
            var l=new Label{Text=text,Location=new Point(x,y),Size=new Size(width,height),ForeColor=color,BackColor=Color.Transparent,Font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular)};
            parent.Controls.Add(l); return l;
        }

        Button MakeButton(string text,Rectangle bounds,bool primary=false)
        {
            return new Button{Text=text,Bounds=bounds,FlatStyle=FlatStyle.Flat,
                Cursor=Cursors.Hand,
                BackColor=primary?gold:Color.FromArgb(28,39,60),
                ForeColor=primary?ink:Color.White,
                Font=new Font("Segoe UI",primary?13:10,FontStyle.Bold),TabStop=true,
                FlatAppearance={BorderSize=0}};
        }

        void BuildLogin()
        {
            login=new Panel{Dock=DockStyle.Fill,BackColor=ink}; Controls.Add(login);
            var hero=new HeroPanel{Dock=DockStyle.Left,Width=535}; login.Controls.Add(hero);
            var logo=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","logo.png");
            hero.Controls.Add(new PictureBox{Image=Image.FromFile(logo),SizeMode=PictureBoxSizeMode.Zoom,Bounds=new Rectangle(55,82,425,225),BackColor=Color.Transparent});
            LabelAt(hero,"BİR ATIŞ.\nBİNLERCE HİKÂYE.",55,355,440,122,32,Color.White,true);
            LabelAt(hero,"Takımını kur. Açını ayarla.\nKokoTank dünyasında yerini al.",59,495,400,64,14,Color.FromArgb(198,208,227));
            LabelAt(hero,"ARTILLERY-GAME.EXAMPLE  /  WINDOWS",59,646,420,24,10,gold,true);

            var card=new Panel{Size=new Size(370,540),Location=new Point(650,105),Anchor=AnchorStyles.Top|AnchorStyles.Right};
            login.Controls.Add(card);
            LabelAt(card,"OYUNA DÖN",0,0,370,24,10,gold,true);
            LabelAt(card,"Hoş geldin!",0,43,370,52,29,Color.White,true);
            LabelAt(card,"Hesabınla giriş yap, maceraya katıl.",0,105,370,36,11,muted);
            LabelAt(card,"Kullanıcı adı",0,171,360,24,11,Color.White,true);
            username=new TextBox{Bounds=new Rectangle(0,204,365,38),Font=new Font("Segoe UI",16),BackColor=Color.FromArgb(26,37,57),ForeColor=Color.White,BorderStyle=BorderStyle.FixedSingle,MaxLength=100,TabIndex=0,AccessibleName="Kullanıcı adı"};
            card.Controls.Add(username);
            LabelAt(card,"Şifre",0,268,360,24,11,Color.White,true);
            password=new TextBox{Bounds=new Rectangle(0,302,365,38),Font=username.Font,BackColor=username.BackColor,ForeColor=Color.White,BorderStyle=BorderStyle.FixedSingle,UseSystemPasswordChar=true,MaxLength=200,TabIndex=1,AccessibleName="Şifre"};
            card.Controls.Add(password);
            enter=MakeButton("OYUNA GİR   →",new Rectangle(0,380,365,58),true);
            enter.TabIndex=2;
            enter.Click+=async (s,e)=>await Login();
            card.Controls.Add(enter); AcceptButton=enter;
            status=LabelAt(card,"Şifren bu bilgisayarda kaydedilmez.",0,461,365,70,10,muted);
        }

        async System.Threading.Tasks.Task Login()
        {
            if(busy)return;
            // Whitespace-only usernames are rejected, but passwords are checked only for being
            // empty, since they are sent untrimmed.
            if(string.IsNullOrWhiteSpace(username.Text)||password.Text.Length==0){status.Text="Kullanıcı adını ve şifreni yaz.";return;}
            busy=true;enter.Enabled=false;username.Enabled=password.Enabled=false;status.ForeColor=muted;status.Text="Hesabın doğrulanıyor…";
            try{
                // The password is stored only after this call succeeds, so a failed sign-in leaves
                // any previous refreshSecret and refreshUser untouched.
                var session=await GameSession.Login(username.Text.Trim(),password.Text,(string)config["authEndpoint"]);
                refreshUser=username.Text.Trim();
                // The old protected bytes are zeroed first so no earlier ciphertext stays in
                // memory after it is replaced.
                if(refreshSecret!=null)Array.Clear(refreshSecret,0,refreshSecret.Length);
                var source=System.Text.Encoding.UTF8.GetBytes(password.Text);
                // CurrentUser scope means only the same Windows account can Unprotect these bytes
                // later in RenewSession. The UTF-8 plaintext buffer is wiped in the finally block
                // either way.
                try{refreshSecret=System.Security.Cryptography.ProtectedData.Protect(source,null,System.Security.Cryptography.DataProtectionScope.CurrentUser);}
                finally{Array.Clear(source,0,source.Length);}
                password.Clear();
                // A fresh manual sign-in gives automatic recovery a new allowance.
                recoveryBudget.Reset();
                await OpenGame(session);
            }catch(Exception ex){ShowError(ex);}finally{busy=false;enter.Enabled=true;username.Enabled=password.Enabled=true;}
        }

        void ShowError(Exception ex)
        {
            status.ForeColor=Color.FromArgb(255,148,136);
            // InvalidOperationException messages are shown as they stand because OpenGame throws
            // them with user-facing text. Every other failure gets a generic connection message,
            // and only the exception type name is logged.
            status.Text=ex is InvalidOperationException?ex.Message:"Bağlantı kurulamadı. İnternet bağlantını kontrol edip tekrar dene.";
            SafeDiagnostics.Append(Path.Combine(Program.GetInstanceDataPath(),"launcher-status.log"),DateTime.UtcNow.ToString("O")+" "+ex.GetType().Name+Environment.NewLine);
        }

        async System.Threading.Tasks.Task OpenGame(GameSession session)
        {
            status.Text="Oyun dosyaları hazırlanıyor…";
            zoom=0;
            // Capturing the new generation here makes every handler created below ignore events
            // once another OpenGame or Logout has run.
            var generation=++gameGeneration;
            recoveryNotice?.Dispose();
            recoveryNotice=null;
            player?.Dispose();
            player=null;
            top?.Dispose();
            // Disposes every leftover child, such as an earlier loading label, before clearing,
            // because Clear alone only detaches controls.
            foreach(var stale in game.Controls.Cast<Control>().ToArray())stale.Dispose();
            game.Controls.Clear();
            player=new WebView2{Dock=DockStyle.Fill,DefaultBackgroundColor=ink};
            game.Controls.Add(player);
            // Handlers compare against this local rather than the player field, which later points
            // at a newer browser.
            var view=player;
            top=new Panel{Dock=DockStyle.Top,Height=48,BackColor=Color.FromArgb(18,27,45)};
            identity=LabelAt(top,"KOKOTANK  /  "+session.Nickname,12,12,250,28,10,gold,true);
            // The buttons need 624 px plus 7×3 px of margins, 645 px in total, which fits inside
            // the 708 px strip without wrapping.
            var actions=new FlowLayoutPanel{Dock=DockStyle.Right,Width=708,WrapContents=false,Padding=new Padding(0,7,0,0),BackColor=top.BackColor};
            top.Controls.Add(actions);
            Action<string,int,EventHandler> add=(label,width,handler)=>{
                var b=MakeButton(label,new Rectangle(0,0,width,34));
                b.Margin=new Padding(3,0,0,0);
                b.Click+=handler;
                actions.Controls.Add(b);
            };
            add("Yenile",78,async(s,e)=>await RefreshGame());
            add("Tam ekran",100,(s,e)=>ToggleFullscreen());
            add("Büyüt +",83,(s,e)=>ChangeZoom(0.15));
            add("Küçült −",83,(s,e)=>ChangeZoom(-0.15));
            // Resetting to 0 leaves only the fit-to-window scale.
            add("%100",64,(s,e)=>{zoom=0;ApplyZoom();});
            add("Önbelleği yenile",125,async(s,e)=>await ClearCookies());
            add("Çıkış yap",91,(s,e)=>{if(MessageBox.Show("Oyundan çıkılsın mı?","KokoTank",MessageBoxButtons.YesNo)==DialogResult.Yes)Logout();});
            game.Controls.Add(top);
            // Stays on top of the browser until the first NavigationCompleted disposes it.
            var starting=LabelAt(game,"Oyun yükleniyor…",20,80,700,50,20,gold,true);
            starting.BringToFront();
            login.Visible=false;game.Visible=true;game.BringToFront();
            try
            {
                // The browser profile lives under the instance data folder, in its own Html5
                // subfolder.
                var creation=CoreWebView2Environment.CreateAsync(null,Path.Combine(Program.GetInstanceDataPath(),"Html5"));
                // WhenAny is compared by reference against creation. If the 20-second delay wins,
                // startup is abandoned with a user-facing message.
                if(await System.Threading.Tasks.Task.WhenAny(creation,System.Threading.Tasks.Task.Delay(20000))!=creation)throw new InvalidOperationException("Oyun altyapısı başlatılamadı. Fırlatıcıyı kapatıp yeniden dene.");
                var environment=await creation;
                if(!IsCurrentView(view,generation))return;
                var browserExited=new System.Threading.Tasks.TaskCompletionSource<bool>();
                // This TaskCompletionSource completes when the browser process exits. Recovery
                // waits on it after a browser crash so a new environment is not created while the
                // old process is still shutting down.
                EventHandler<CoreWebView2BrowserProcessExitedEventArgs> browserExitHandler=(sender,e)=>browserExited.TrySetResult(true);
                environment.BrowserProcessExited+=browserExitHandler;
                // Removing the handler may throw InvalidOperationException, and that exception is
                // swallowed so that disposal of the view still completes.
                view.Disposed+=(sender,e)=>{try{environment.BrowserProcessExited-=browserExitHandler;}catch(InvalidOperationException){}};
                var initialize=view.EnsureCoreWebView2Async(environment);
                if(await System.Threading.Tasks.Task.WhenAny(initialize,System.Threading.Tasks.Task.Delay(20000))!=initialize)throw new InvalidOperationException("Oyun penceresi başlatılamadı. Fırlatıcıyı kapatıp yeniden dene.");
                await initialize;
                if(!IsCurrentView(view,generation))return;
                var core=view.CoreWebView2;
                core.Settings.AreDevToolsEnabled=false;
                core.Settings.AreDefaultContextMenusEnabled=false;
                core.Settings.IsStatusBarEnabled=false;
                core.Settings.IsPasswordAutosaveEnabled=false;
                core.Settings.IsGeneralAutofillEnabled=false;
                // Every permission request from the page, such as camera or notifications, is
                // denied.
                core.PermissionRequested+=(sender,e)=>e.State=CoreWebView2PermissionState.Deny;
                core.NavigationStarting+=(sender,e)=>{
                    if(!IsCurrentView(view,generation))return;
                    // Only game navigations proceed. Anything else is cancelled and logged, and if
                    // RecoveryPolicy judges it an auth redirect, the session is renewed without
                    // waiting for a browser exit.
                    if(RecoveryPolicy.IsGameNavigation(e.Uri,session.Origin))return;
                    e.Cancel=true;
                    LogRecovery("navigation-blocked");
                    // Recovery is started and not awaited. Its own IsCurrentView, busy and
                    // recovering checks keep repeated events from stacking.
                    if(RecoveryPolicy.IsAuthenticationRedirect(e.Uri,session.Origin,e.IsRedirected))RecoverGameAsync(view,generation,false,browserExited.Task);
                };
                core.NewWindowRequested+=(sender,e)=>e.Handled=true;
                core.NavigationCompleted+=(sender,e)=>{
                    if(!IsCurrentView(view,generation))return;
                    if(!starting.IsDisposed)starting.Dispose();
                    // A failed load shows a notice pointing to the refresh button instead of
                    // reconnecting automatically.
                    if(!e.IsSuccess)ShowRecoveryNotice("Oyun bağlantısı kurulamadı. Üstteki Yenile düğmesiyle tekrar deneyebilirsin.");
                };
                core.ProcessFailed+=(sender,e)=>{
                    if(!IsCurrentView(view,generation))return;
                    LogRecovery("process-"+e.ProcessFailedKind+" reason="+e.Reason+" exit="+e.ExitCode);
                    var unsafeFrame=false;
                    if(e.ProcessFailedKind==CoreWebView2ProcessFailedKind.FrameRenderProcessExited)
                    {
                        // A renderer crash counts as unsafe if any affected frame was showing the
                        // game origin. If the frame list cannot be read, the crash is treated as
                        // unsafe.
                        try{foreach(var frame in e.FrameInfosForFailedProcess){if(RecoveryPolicy.IsGameNavigation(frame.Source,session.Origin)){unsafeFrame=true;break;}}}
                        catch{unsafeFrame=true;}
                    }
                    // browserFailed is true only for BrowserProcessExited, which makes recovery
                    // wait for the exit signal.
                    if(RecoveryPolicy.RequiresRecovery(e.ProcessFailedKind,unsafeFrame))RecoverGameAsync(view,generation,e.ProcessFailedKind==CoreWebView2ProcessFailedKind.BrowserProcessExited,browserExited.Task);
                };
                // Existing cookies are wiped before the session cookie is added, so no stale login
                // from the persistent profile is reused.
                core.CookieManager.DeleteAllCookies();
                var cookie=core.CookieManager.CreateCookie(session.CookieName,session.SessionCookie,new Uri(session.Origin).Host,"/");
                cookie.IsSecure=true;cookie.IsHttpOnly=true;
                core.CookieManager.AddOrUpdateCookie(cookie);
                // Once the cookie is in the browser, the session object drops its copy.
                session.SessionCookie=null;
                // The injected script scales the fixed 1000×600 game-shell to the window and
                // centres it. For example, at 1120×672 with zoom 0.15, fit is min(1.12, 1.12) ×
                // 1.15 = 1.288, and the shell moves by (1120 − 1288)/2 = −84 px horizontally.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(@"document.addEventListener('DOMContentLoaded',()=>{if(!document.getElementById('game-shell'))return;const css=document.createElement('style');css.textContent='html.embedded-player,html.embedded-player body{width:100vw!important;height:100vh!important;overflow:hidden!important} .embedded-player #game-shell{position:absolute!important;transform-origin:0 0!important}';document.head.append(css);window.kokoLauncherFit=()=>{const shell=document.getElementById('game-shell');if(!shell)return;const fit=Math.min(innerWidth/1000,innerHeight/600)*(1+(window.kokoLauncherZoom||0));shell.style.transform='scale('+fit+')';shell.style.left=((innerWidth-1000*fit)/2)+'px';shell.style.top=((innerHeight-600*fit)/2)+'px';};addEventListener('resize',window.kokoLauncherFit);window.kokoLauncherFit();});");
                // F11 is also handled on the browser control itself, alongside the form-level
                // handler.
                player.KeyDown+=(sender,e)=>{if(e.KeyCode==Keys.F11){e.Handled=true;ToggleFullscreen();}};
                core.Navigate(session.Origin+"/html5-entry.php?embedded=1");
                Text="KokoTank v3.4 · "+session.Nickname;
                SetPresence(session.Nickname+" · Oyunda");
            }catch(Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
            {
                // Falls back to the sign-in screen only if this attempt is still current, then
                // rethrows so Login or RefreshGame can report the error.
                if(IsCurrentView(view,generation))Logout();
                throw new InvalidOperationException("Microsoft WebView2 gerekli. /indir sayfasındaki Microsoft bağlantısından kurup yeniden dene.");
            }catch{if(IsCurrentView(view,generation))Logout();throw;}
        }

        /// <summary>
        /// A view is current only while the form is alive, the view is undisposed, it is still the
        /// active player, and its generation matches the latest one.
        /// </summary>
        bool IsCurrentView(WebView2 view,int generation)=>!IsDisposed&&!Disposing&&view!=null&&!view.IsDisposed&&generation==gameGeneration&&player==view;

        void LogRecovery(string kind)
        {
            SafeDiagnostics.Append(Path.Combine(Program.GetInstanceDataPath(),"launcher-status.log"),
                DateTime.UtcNow.ToString("O")+" "+kind+Environment.NewLine);
        }

        void ShowRecoveryNotice(string text)
        {
            // No notice is shown while the sign-in screen is showing.
            if(IsDisposed||Disposing||!game.Visible)return;
            // The label is reused while it exists, so repeated notices replace the text instead of
            // stacking.
            if(recoveryNotice==null||recoveryNotice.IsDisposed)
            {
                recoveryNotice=new Label{Dock=DockStyle.Bottom,Height=48,BackColor=Color.FromArgb(35,30,52),ForeColor=gold,TextAlign=ContentAlignment.MiddleCenter};
                game.Controls.Add(recoveryNotice);
            }
            recoveryNotice.Text=text;
            recoveryNotice.BringToFront();
        }

        async System.Threading.Tasks.Task RecoverGameAsync(WebView2 source,int generation,bool browserFailed,System.Threading.Tasks.Task browserExited)
        {
            if(!IsCurrentView(source,generation))return;
            var deadline=DateTime.UtcNow.AddSeconds(60);
            while(busy&&IsCurrentView(source,generation)&&DateTime.UtcNow<deadline)await System.Threading.Tasks.Task.Delay(250);
            if(!IsCurrentView(source,generation)||recovering||busy)return;
            // Without stored credentials, for example after Logout, recovery can only ask the user
            // to refresh.
            if(refreshSecret==null||string.IsNullOrEmpty(refreshUser))
            {
                ShowRecoveryNotice("Bağlantı kesildi. Yenile düğmesiyle yeniden giriş yapabilirsin.");
                return;
            }
            // Once the budget refuses, a repeatedly failing session falls back to a manual-refresh
            // notice instead of looping.
            if(!recoveryBudget.TryBegin(DateTime.UtcNow))
            {
                ShowRecoveryNotice("Bağlantı tekrar kesildi. Yenile düğmesiyle tekrar deneyebilirsin.");
                return;
            }
            recovering=true;
            busy=true;
            if(top!=null)top.Enabled=false;
            ShowRecoveryNotice("Oyun bağlantısı yenileniyor…");
            try
            {
                // After a browser crash this waits up to 5 seconds for the exit event. Other
                // causes just pause for 250 ms.
                if(browserFailed)await System.Threading.Tasks.Task.WhenAny(browserExited,System.Threading.Tasks.Task.Delay(5000));
                else await System.Threading.Tasks.Task.Delay(250);
                if(!IsCurrentView(source,generation))return;
                // On success OpenGame replaces the view and bumps the generation, so the source
                // view is no longer current afterwards.
                await RenewSession();
                LogRecovery("recovery-started");
            }catch(Exception ex)
            {
                LogRecovery("recovery-failed "+ex.GetType().Name);
                ShowRecoveryNotice("Bağlantı yenilenemedi. Yenile düğmesiyle tekrar deneyebilirsin.");
            }finally
            {
                recovering=false;
                busy=false;
                if(top!=null&&!top.IsDisposed)top.Enabled=true;
            }
        }

        void ChangeZoom(double delta)
        {
            // Each press moves by 0.15 and is then clamped. Starting from 0, five presses of Büyüt
            // reach 0.75 and further presses stay there, while four presses of Küçült reach −0.6.
            zoom=Math.Max(-0.6,Math.Min(0.75,zoom+delta));
            ApplyZoom();
        }

        void ApplyZoom()
        {
            // InvariantCulture keeps the decimal point as "." under cultures that use a comma,
            // which the JavaScript needs. Before the browser is ready, the value is only stored.
            if(player?.CoreWebView2!=null)player.CoreWebView2.ExecuteScriptAsync("window.kokoLauncherZoom="+zoom.ToString(System.Globalization.CultureInfo.InvariantCulture)+";if(window.kokoLauncherFit)window.kokoLauncherFit();");
        }

        async System.Threading.Tasks.Task RefreshGame()
        {
            if(busy)return;
            // Without a stored secret the user is sent back to sign in.
            if(refreshSecret==null){Logout();status.Text="Yenilemek için tekrar giriş yap.";return;}
            if(MessageBox.Show("Oyun yeniden bağlanacak. Devam edilsin mi?","KokoTank",MessageBoxButtons.YesNo)!=DialogResult.Yes||busy)return;
            busy=true;
            top.Enabled=false;
            // A failed manual refresh logs out and shows the error on the sign-in panel.
            try{await RenewSession();}catch(Exception ex){Logout();ShowError(ex);}finally{busy=false;if(top!=null)top.Enabled=true;}
        }

        async System.Threading.Tasks.Task RenewSession()
        {
            // The plaintext exists only for this call and is zeroed in the finally block even if
            // sign-in or OpenGame throws.
            var clear=System.Security.Cryptography.ProtectedData.Unprotect(refreshSecret,null,System.Security.Cryptography.DataProtectionScope.CurrentUser);
            try{await OpenGame(await GameSession.Login(refreshUser,System.Text.Encoding.UTF8.GetString(clear),(string)config["authEndpoint"]));}
            finally{Array.Clear(clear,0,clear.Length);}
        }

        async System.Threading.Tasks.Task ClearCookies()
        {
            if(busy)return;
            if(MessageBox.Show("KokoTank çerezleri silinecek ve giriş ekranına dönülecek. Devam edilsin mi?","KokoTank",MessageBoxButtons.YesNo)!=DialogResult.Yes||busy)return;
            // Cookies are deleted from the current browser profile before Logout disposes the
            // browser.
            try{player?.CoreWebView2?.CookieManager.DeleteAllCookies();Logout();status.Text="Çerezler silindi. Tekrar giriş yapabilirsin.";}
            catch(Exception){MessageBox.Show("Çerezler silinemedi. Tekrar dene.","KokoTank");}
        }

        void Logout()
        {
            // Incrementing the generation here makes any in-flight OpenGame or recovery task stop
            // at its next IsCurrentView check.
            gameGeneration++;
            recoveryNotice?.Dispose();
            recoveryNotice=null;
            player?.Dispose();player=null;game.Visible=false;login.Visible=true;login.BringToFront();
            // Zeroing and dropping the secret means later refresh or recovery cannot sign in again
            // without the password.
            if(refreshSecret!=null)Array.Clear(refreshSecret,0,refreshSecret.Length);
            refreshSecret=null;refreshUser=null;password.Clear();status.Text="Tekrar görüşmek üzere!";Text="KokoTank Launcher v3.4";SetPresence("Giriş ekranında");
        }

        void InitDiscord()
        {
            try{discord=new DiscordRpcClient((string)config["discordApplicationId"]);discord.Initialize();SetPresence("Giriş ekranında");}catch{discord=null;}
        }

        void SetPresence(string state)
        {
            try
            {
                var client=discord;
                if(client==null)return;
                // Timestamps.Now restarts the elapsed timer on every state change.
                client.SetPresence(new RichPresence{Details="artillery-game.example",State=state,Timestamps=Timestamps.Now,
                    Assets=new Assets{LargeImageKey=(string)config["discordLogo"],LargeImageText="KokoTank"}});
            }catch{}
        }

        void ToggleFullscreen()
        {
            // The window is set to Normal before its bounds are assigned, so a maximized window
            // can take the full screen bounds. Its earlier bounds are saved so they can be
            // restored.
            if(!fullscreen){normalBounds=Bounds;FormBorderStyle=FormBorderStyle.None;WindowState=FormWindowState.Normal;Bounds=Screen.FromControl(this).Bounds;}
            else{FormBorderStyle=FormBorderStyle.Sizable;Bounds=normalBounds;}
            fullscreen=!fullscreen;
        }

        sealed class HeroPanel:Panel
        {
            /// <summary>
            /// Double buffering lets the gradient and shapes repaint without flicker.
            /// </summary>
            public HeroPanel(){DoubleBuffered=true;}
            protected override void OnPaintBackground(PaintEventArgs e)
            {
                // A 65-degree gradient fills the panel. The translucent rings and disc drawn after
                // it run partly off the edges and are clipped.
                using(var brush=new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle,Color.FromArgb(39,62,99),Color.FromArgb(17,25,46),65))e.Graphics.FillRectangle(brush,ClientRectangle);
                e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using(var pen=new Pen(Color.FromArgb(28,255,205,98),2))
                {
                    e.Graphics.DrawEllipse(pen,-170,140,710,710);
                    e.Graphics.DrawEllipse(pen,-100,220,560,560);
                }
                using(var brush=new SolidBrush(Color.FromArgb(25,255,194,75)))e.Graphics.FillEllipse(brush,385,-70,260,260);
            }
        }
    }
}
