/*
 * Builds the launcher's community hub: a sidebar of radio-button sections on the left and, on the
 * right, a heading, a message line and a scrolling body that each page rebuilds from scratch.
 * Choosing a section sets _page and calls Load, which cancels pending page requests, bumps
 * _loadSerial, clears the body and hands off to one page builder. Builders fetch JSON through Get,
 * which drops results that arrive after a newer Load began, and draw with Card, Text, Input and
 * Action. A page may set _liveRefresh, which a three-second timer calls while the view is visible
 * and the main window active.
 */
using System.Diagnostics; using System.IO; using System.Linq; using System.Net.Http;
using System.Text.Json; using System.Windows; using System.Windows.Automation; using System.Windows.Controls;
using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Threading;
using GalvoLor.Launcher.Core; using GalvoLor.Launcher.Services;
namespace GalvoLor.Launcher.Views;
public sealed class HubView:UserControl{
/// <summary>
/// _body holds the current page's cards: Load clears it and Card appends to it. _message stays
/// collapsed until Load or an Action shows an error text in it.
/// </summary>
readonly StackPanel _body=new();readonly TextBlock _message=new(){TextWrapping=TextWrapping.Wrap,Visibility=Visibility.Collapsed};
/// <summary>
/// Maps each section key to its sidebar button, so UpdateNavigation can check exactly the button
/// whose key equals _page.
/// </summary>
readonly StackPanel _navigation=new();readonly Dictionary<string,RadioButton> _navigationItems=new();
readonly TextBlock _pageTitle=new(){FontSize=26,FontWeight=FontWeights.Bold,TextWrapping=TextWrapping.Wrap};
readonly TextBlock _pageGroup=new(){FontSize=10,Margin=new Thickness(0,0,0,5)};
readonly ScrollViewer _contentScroll=new(){VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
/// <summary>
/// _selectingNavigation mutes the Checked handlers while UpdateNavigation sets IsChecked itself.
/// _pageRequests is replaced on every Load, so cancelling it aborts only the GETs of the page being
/// left. _loadSerial is the generation counter that Load, Action and CurrentPage compare to detect
/// that the page changed under them.
/// </summary>
bool _selectingNavigation;CancellationTokenSource _pageRequests=new();int _loadSerial;
/// <summary>
/// _loading makes the sidebar Click handler ignore clicks while a load runs. A null _profileId
/// means the profile page shows the signed-in user.
/// </summary>
bool _loading;readonly DispatcherTimer _poll=new(){Interval=TimeSpan.FromSeconds(3)};string _page;Guid? _profileId;
/// <summary>
/// _polling stops timer ticks from overlapping when one refresh takes longer than the interval.
/// _pages supplies page titles and sidebar tooltips; BuildNavigation indexes it directly, so every
/// sidebar key needs an entry here or construction throws KeyNotFoundException.
/// </summary>
Func<Task>? _liveRefresh;bool _polling;readonly Dictionary<string,string> _pages=new(){["home"]="Start / Weiterspielen",["profile"]="Profil & Charakter",["chat"]="Gruppenchats",
    ["events"]="Spielabende",["idea"]="Roadmap & Ideen",["feedback"]="Mein Feedback",["devlog"]="Studio-Einblicke",["downloads"]="Downloads",["saves"]="Spielstand-Sicherung",
    ["gallery"]="Screenshot-Galerie",["pc"]="PC-Check"};
/// <summary>
/// Lays out a 218-pixel sidebar column and a star-sized content column, then wires loading and
/// polling to the control's lifetime.
/// </summary>
public HubView(string page="home",Guid? profileId=null) {
 _page=page;_profileId=profileId;
 var grid=new Grid();
 grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(218)});
 grid.ColumnDefinitions.Add(new ColumnDefinition());
 // Must run before UpdateNavigation below, which walks the buttons this fills into
 // _navigationItems.
 BuildNavigation();
 var sidebar=new Border{Background=B("Bg2"),BorderBrush=B("Line"),BorderThickness=new Thickness(0,0,1,0),
  Padding=new Thickness(12,10,12,12),Child=new ScrollViewer{Content=_navigation,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
  HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled}};grid.Children.Add(sidebar);
 var dock=new DockPanel{Margin=new Thickness(26,22,26,16)};Grid.SetColumn(dock,1);grid.Children.Add(dock);
 var heading=new Grid{Margin=new Thickness(0,0,0,20)};
 heading.ColumnDefinitions.Add(new ColumnDefinition());heading.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
 var titles=new StackPanel{VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,0,0)};
 _pageGroup.Foreground=B("Lime");titles.Children.Add(_pageGroup);titles.Children.Add(_pageTitle);
 heading.Children.Add(titles);
 // Reloads with the current _page and _profileId, so a viewed foreign profile stays open; inside a
 // chat room it returns to the room list, because rooms are not a _page value.
 var refreshButton=Action("↻  Aktualisieren",Load);refreshButton.Style=(Style)FindResource("Ghost");refreshButton.Margin=new Thickness(18,0,0,0);
 refreshButton.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(refreshButton,1);heading.Children.Add(refreshButton);
 DockPanel.SetDock(heading,Dock.Top);dock.Children.Add(heading);
 _message.Margin=new Thickness(0,0,0,10);DockPanel.SetDock(_message,Dock.Top);dock.Children.Add(_message);
 _contentScroll.Content=_body;dock.Children.Add(_contentScroll);
 // Sets the title, group label and checked button before the first load, so the heading is correct
 // while data is still pending.
 UpdateNavigation();
 Content=grid;
 // The timer starts only after the first load and only if the control is still loaded, so an
 // unload during that load leaves no timer running.
 Loaded+=async(_,_)=>{ await Load(); if(IsLoaded) _poll.Start(); };
 // Unloading stops polling, drops the live refresh, increments _loadSerial so pending results of
 // any Load, CurrentPage or Action are discarded, and cancels the running GETs.
 Unloaded+=(_,_)=>{ _poll.Stop();_liveRefresh=null;_loadSerial++;_pageRequests.Cancel(); };
 // A tick does nothing while a previous refresh runs, while the view is hidden or the window
 // inactive, or when the page has no live refresh. Errors are swallowed and the next tick simply
 // tries again.
 _poll.Tick+=async(_,_)=>{ if(_polling||!IsVisible||!MainWindow.Instance.IsActive||_liveRefresh is null) return;_polling=true;
  try{ await _liveRefresh(); } catch{ } finally{ _polling=false; } };
}

void BuildNavigation() {
    // A fresh group name per instance keeps these buttons from being grouped with the buttons of
    // any other HubView in the same window.
    var groupName="HubSections"+Guid.NewGuid().ToString("N");
    // Three sections of (key, label, icon glyph). The section headings must match the group texts
    // UpdateNavigation derives for _pageGroup.
    foreach(var section in new[] {("DEIN HUB",new[] {("home","Übersicht","\uE80F"),("profile","Mein Profil","\uE77B"),
        ("chat","Gruppenchats","\uE8F2")}),("COMMUNITY",new[] {
        ("events","Spielabende","\uE787"),("idea","Roadmap & Ideen","\uE8F1"),
        ("devlog","Studio-Einblicke","\uE714"),("feedback","Mein Feedback","\uE939")}),("WERKZEUGE",new[]
        {("downloads","Downloads","\uE896"),("saves","Spielstände","\uE74E"),("gallery","Galerie","\uE91B"),
        ("pc","PC-Check","\uE7F4")})}) {
        _navigation.Children.Add(new TextBlock{Text=section.Item1,FontSize=10,FontWeight=FontWeights.SemiBold,
            Foreground=B("Dim"),Margin=new Thickness(12,16,0,10)});
        foreach((var key,var label,var icon) in section.Item2) {
            var content=new Grid();content.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(29)});
            content.ColumnDefinitions.Add(new ColumnDefinition());
            content.Children.Add(new TextBlock{Text=icon,FontFamily=new FontFamily("Segoe MDL2 Assets"),
                FontSize=16,VerticalAlignment=VerticalAlignment.Center});
            var text=new TextBlock{Text=label,TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center};
            Grid.SetColumn(text,1);content.Children.Add(text);
            var item=new RadioButton{Content=content,Tag=key,GroupName=groupName,
                Style=(Style)FindResource("HubSidebarNav"),Margin=new Thickness(0,0,0,4),ToolTip=_pages[key]};
            AutomationProperties.SetName(item,label);
            // Checked fires for programmatic changes too; the flag makes UpdateNavigation's own
            // checking a no-op. A user selection clears _profileId, so the profile section opens
            // the user's own profile.
            item.Checked+=async(_,_)=>{
                if(_selectingNavigation)return;_page=key;_profileId=null;await Load();};
            // Clicking the already-checked button raises no Checked, so this handler reloads when
            // that section shows a foreign profile or an open chat room (the only chat state with
            // a live refresh). On a new selection Checked runs first and sets _loading inside
            // Load, so this returns early.
            item.Click+=async(_,_)=>{
                if(_loading||!_navigation.IsEnabled)return;
                if(_page==key&&(_profileId is not null||
                    (_page=="chat"&&_liveRefresh is not null))){_profileId=null;await Load();}};
            _navigationItems.Add(key,item);_navigation.Children.Add(item);
        }
    }
}

/// <summary>
/// An unknown _page gets the title "Hub" and falls into the COMMUNITY group.
/// </summary>
void UpdateNavigation() {
    _selectingNavigation=true;
    try{foreach(var item in _navigationItems)item.Value.IsChecked=item.Key==_page;}
    finally{_selectingNavigation=false;}
    _pageTitle.Text=_pages.GetValueOrDefault(_page,"Hub");
    _pageGroup.Text=_page is "home" or "profile" or "chat" ? "DEIN HUB"
        : _page is "downloads" or "saves" or "gallery" or "pc" ? "WERKZEUGE" : "COMMUNITY";
}
/// <summary>
/// FindResource throws when the key is missing, so every brush key used here must exist in the
/// application resources.
/// </summary>
Brush B(string key)=>(Brush)FindResource(key);
/// <summary>
/// Returns the property as text, or the fallback when e is not an object, lacks the key or holds
/// JSON null. Strings give their raw value and numbers their digits, so a JSON 12 yields "12".
/// </summary>
static string S(JsonElement e,string key,string fallback="")=>e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(key,out var v)&&v.ValueKind is not JsonValueKind.Null?v.ToString():fallback;
/// <summary>
/// JSON true prints as "True" through JsonElement.ToString, while a string value would read "true";
/// both count as set, anything else as unset.
/// </summary>
static bool Flag(JsonElement e,string key)=>S(e,key)=="True"||S(e,key)=="true";
/// <summary>
/// A missing property yields "", which Guid.Parse rejects with a FormatException that Load or
/// Action then shows in the message line.
/// </summary>
static Guid Id(JsonElement e,string key="id")=>Guid.Parse(S(e,key));
TextBlock Text(string value,int size=14)=>new(){Text=value,FontSize=size,TextWrapping=TextWrapping.Wrap,
 Margin=new Thickness(0,0,0,10)};
/// <summary>
/// Size and font follow the controller-mode setting at creation time only, so a mode change needs
/// the page rebuilt, which the Home toggle does through Load.
/// </summary>
Button Action(string title,Func<Task> action){var b=new Button{Content=title,Margin=new Thickness(0,0,8,8),
 Padding=new Thickness(14,0,14,0),MinWidth=85,Height=AppState.Settings.ControllerMode?56:38,
 FontSize=AppState.Settings.ControllerMode?17:14};
 // The button is disabled while its action runs, so double clicks cannot send a request twice.
 // Errors are shown in the message line instead of crashing the dispatcher. A request cut off
 // because the page changed meanwhile shows nothing, as in Load.
 b.Click+=async(_,_)=>{b.IsEnabled=false;var serial=_loadSerial;try{await action();}catch(OperationCanceledException) when(serial!=_loadSerial){}catch(Exception ex){_message.Text=ex.Message;_message.Visibility=Visibility.Visible;}
  finally{b.IsEnabled=true;}};
 return b;}
/// <summary>
/// Each call appends a styled card to _body and returns its inner panel, so the order of Card calls
/// is the display order.
/// </summary>
StackPanel Card(string title){var panel=new StackPanel();
 panel.Children.Add(new TextBlock{Text=title,FontSize=21,FontWeight=FontWeights.Bold,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,14)});
 _body.Children.Add(new Border{Style=(Style)FindResource("Card"),Child=panel,Padding=new Thickness(22),Margin=new Thickness(0,0,0,16)});return panel;}
/// <summary>
/// Adds a label and a text box to the given panel and returns the box; MaxLength limits what the
/// user can type, not text set in code.
/// </summary>
TextBox Input(StackPanel panel,string label,string value="",int max=500,bool multiline=false){
 panel.Children.Add(Text(label,12));var box=new TextBox{Text=value,MaxLength=max,Margin=new Thickness(0,0,0,14),
  MinHeight=multiline?85:38,AcceptsReturn=multiline,TextWrapping=TextWrapping.Wrap};panel.Children.Add(box);return box;}
/// <summary>
/// The serial is captured before awaiting; if a Load or unload happened meanwhile, the result is
/// thrown away as a cancellation. Example: Home awaits the library at serial 4, the user opens
/// Downloads (serial 5), and Home stops instead of adding cards to the Downloads body.
/// </summary>
async Task<T> CurrentPage<T>(Task<T> request) { var serial=_loadSerial;var result=await request;if(serial!=_loadSerial)throw new OperationCanceledException();return result; }
/// <summary>
/// Passes the token of the current page, so the next Load cancels this GET as well as ignoring its
/// result.
/// </summary>
Task<JsonElement> Get(string path)=>CurrentPage(AppState.Client.Api.GetAsync($"api/community/{path}",_pageRequests.Token));
/// <summary>
/// Writes carry no token and no CurrentPage check, so a page change does not discard their result
/// here.
/// </summary>
static Task<JsonElement> Post(string path,object? body=null)=>AppState.Client.Api.PostAsync($"api/community/{path}",body);

async Task Load() {
 // A new serial and a new token source mark the start of a page; the old source is cancelled
 // before it is disposed so its pending GETs stop.
 var serial=++_loadSerial;_pageRequests.Cancel();_pageRequests.Dispose();_pageRequests=new();
 // Clearing _liveRefresh first keeps the timer from refreshing controls of the page being torn
 // down.
 _loading=true;UpdateNavigation();_contentScroll.ScrollToTop();_liveRefresh=null;_body.Children.Clear();_message.Text="";_message.Visibility=Visibility.Collapsed;
 try {
 switch(_page) {
  case "home":await Home();break;
  case "profile":await Profile(_profileId??AppState.User.Id);break;
  case "chat":await Rooms();break;
  case "events":await Posts("event");break;
  case "idea":case "devlog":case "feedback":await Posts(_page);break;
  // These three pages are built synchronously from local state and are not awaited.
  case "downloads":Downloads();break;
  case "saves":Saves();break;
  case "gallery":Gallery();break;
  case "pc":await Pc();break;
 }
 } catch(OperationCanceledException) {} catch(Exception ex){if(serial==_loadSerial){_message.Text=ex.Message;_message.Visibility=Visibility.Visible;}}
 finally { if(serial==_loadSerial)_loading=false; }
}
async Task Home() {
 var hero=Card($"Willkommen, {AppState.User.DisplayName}");
 var identity=new DockPanel{Margin=new Thickness(0,8,0,20)};
 identity.Children.Add(new Image{Source=(ImageSource)FindResource("CydanixMark"),Width=76,Height=76,Margin=new Thickness(0,0,22,0)});
 var titles=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
 titles.Children.Add(Text("CYDANIX STUDIOS",27));titles.Children.Add(Text("Deine Spiele. Deine Community.",15));
 identity.Children.Add(titles);hero.Children.Add(identity);
 hero.Children.Add(Text("Deine Spiele, Freunde und Spielabende an einem Ort.",14));
 // The home response must carry stats, recent, weekEnds and weekly; GetProperty throws
 // KeyNotFoundException otherwise, which Load reports.
 var data=await Get("home");var stats=data.GetProperty("stats");
 hero.Children.Add(Text($"{S(stats,"minutes")} Minuten erfasst · {S(stats,"sessions")} Spielstarts · {S(stats,"challenges")} abgeschlossene Challenges · {S(stats,"challengeWins","0")} Challenge-Siege"));
 var actions=new WrapPanel();hero.Children.Add(actions);
 actions.Children.Add(Action("Bibliothek",()=>{ShellView.Instance.OpenLibrary();return Task.CompletedTask;}));
 actions.Children.Add(Action(
  AppState.Settings.ControllerMode?"Controller-Modus aus":"Controller-Modus an",
  async()=>{ControllerNavigation.Toggle();await Load();}));
 var library=await CurrentPage(AppState.Client.LibraryAsync());
 // Slugs of recently played games, duplicates removed with the first occurrence kept, so the array
 // order is the recency rank.
 string[] recent=data.GetProperty("recent").EnumerateArray().Select(x=>S(x,"game")).Distinct().ToArray();
 // Keeps library games that have a stored install state and sorts them by recency rank, unseen
 // games getting 999. Example: recent [b,a] and installed a,b,c gives b, a, c; OrderBy is stable,
 // so unranked games keep library order.
 var installed=library.Where(g=>InstallEngine.LoadState(AppState.InstallDir(g.Slug))!=null)
  .OrderBy(g=>Array.IndexOf(recent,g.Slug)<0?999:Array.IndexOf(recent,g.Slug));
 var miniLibrary=Card("Weiterspielen");int installedCount=0;
 foreach(var game in installed){installedCount++;
  // The first installed game also gets a quick-start button inserted at index 1 of the hero card,
  // directly after the logo row.
  if(installedCount==1)
      hero.Children.Insert(1,Action("Weiterspielen · "+game.Name,async()=>{
    // Uses the channel saved for this slug, otherwise the game's first channel; First throws when
    // the game lists no channels.
    var channel=game.Channels.FirstOrDefault(x=>x.Name==AppState.Channel(game.Slug))
        ?? game.Channels.First();
    await GameOps.PlayAsync(game,channel);
  }));
  var row=new WrapPanel();row.Children.Add(Text(game.Name,18));
  row.Children.Add(Action("Starten",async()=>{var channel=game.Channels.FirstOrDefault(x=>x.Name==AppState.Channel(game.Slug))??game.Channels.First();await GameOps.PlayAsync(game,channel);}));
  miniLibrary.Children.Add(row);}
 if(installedCount==0)miniLibrary.Children.Add(Text("Installiere ein freigegebenes Spiel aus der Bibliothek."));
 var weekly=Card("Deine Wochen-Challenges");
 // weekEnds is converted to local time before formatting as day.month and hour:minute.
 weekly.Children.Add(Text("Zurückgesetzt am "+data.GetProperty("weekEnds").GetDateTimeOffset().ToLocalTime().ToString("dd.MM. HH:mm")+" · Abzeichen gelten für diese Woche."));
 foreach(var item in data.GetProperty("weekly").EnumerateArray()) {
  // Progress is capped at the goal for text and bar, and the medal appears once progress reaches
  // the goal. Example: progress 7, goal 5 shows the medal and 5/5 with a full bar.
  int progress=item.GetProperty("progress").GetInt32(),goal=item.GetProperty("goal").GetInt32();
  weekly.Children.Add(Text($"{(progress>=goal?"🏅":"○")} {S(item,"title")} · {Math.Min(progress,goal)}/{goal} · {S(item,"badge")}"));
  weekly.Children.Add(new ProgressBar{Value=Math.Min(progress,goal),Maximum=goal,Height=5,Margin=new Thickness(0,0,0,18)});
 }
 var friends=Card("Mit Freunden spielen");
 var social=await CurrentPage(SocialApi.SyncAsync(AppState.Client));
 foreach(var friend in social.Friends) {
  var row=new WrapPanel();row.Children.Add(Action($"{friend.Person.Name} · Profil",()=>ProfilePage(friend.Person.UserId)));
  // Joining is offered only for open lobbies with a free place, e.g. 3 of 4 members.
  if(friend.Lobby?.State=="Open"&&friend.Lobby.Members<friend.Lobby.MaxPlayers)
      row.Children.Add(Action("Lobby beitreten",()=>ShellView.Instance.OpenLobbyByCode(friend.Lobby.Code)));
  // Shows the friend's current game, otherwise the presence text.
  row.Children.Add(Text(friend.Game ?? friend.Presence));friends.Children.Add(row);
 }
 if(social.Friends.Count==0)friends.Children.Add(Text("Füge über die Freundesliste Freunde hinzu."));
}
/// <summary>
/// Load's UpdateNavigation then checks the profile button under _selectingNavigation, so no second
/// Load is triggered.
/// </summary>
Task ProfilePage(Guid id) { _page="profile";_profileId=id;return Load(); }
async Task Profile(Guid id) {
 var data=await Get("profiles/"+id);var panel=Card(S(data,"name"));
 var search=Card("Spielerprofil öffnen");
 var query=Input(search,"Anzeigename oder Freundescode","",60);
 // Each search replaces the result buttons of the one before.
 var results=new StackPanel();
 // The search posts outside CurrentPage and rebuilds the result list only after the response
 // arrives.
 search.Children.Add(Action("Suchen",async()=>{var found=await SocialApi.SearchAsync(AppState.Client,query.Text.Trim());results.Children.Clear();foreach(var result in found)
  results.Children.Add(Action(result.Name,()=>ProfilePage(result.UserId)));}));search.Children.Add(results);
 // A hidden profile shows only its name card and the search card.
 if(Flag(data,"hidden")) { panel.Children.Add(Text("Dieses Profil ist privat."));return; }
 // Edit controls are built only when the profile is the signed-in user's own.
 var p=data.GetProperty("profile");bool mine=id==AppState.User.Id;
 // The preview is rebuilt whenever a selector or picture action changes the look, before anything
 // is saved.
 var preview=new ContentControl{Content=AvatarArt.Create(S(p,"character","0,0,0,0"),S(p,"picture","")),
  HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,0,18)};
 panel.Children.Add(preview);panel.Children.Add(Text(S(p,"about")));panel.Children.Add(Text("Lieblingsspiel: "+S(p,"favorite","—")));
 if(data.TryGetProperty("stats",out var stats)&&stats.ValueKind==JsonValueKind.Object) {
  panel.Children.Add(Text($"Spielzeit: {S(stats,"minutes")} Minuten · Starts: {S(stats,"sessions")} · Challenges abgeschlossen: {S(stats,"challenges")}"));
  panel.Children.Add(Text("Challenge-Siege: "+S(stats,"challengeWins","0")+" · Erster Platz nach Ablauf der Challenge; geteilte erste Plätze zählen mit."));
  panel.Children.Add(Text(S(stats,"note"),12));}
 if(!mine)return;
 var about=Input(panel,"Über mich",S(p,"about"),500,true);
 var favorite=Input(panel,"Lieblingsspiel",S(p,"favorite"),60);
 panel.Children.Add(Text("Charakter gestalten: Haut, Frisur, Haarfarbe und Kleidung",14));
 // The character string holds four comma-separated indices, each clamped to 0–5 to fit the
 // six-item option lists, with non-numbers as 0. Example: "2,9,x,1" gives [2,5,0,1]; "1,2" has the
 // wrong count and becomes [0,0,0,0].
 var appearance=S(p,"character","0,0,0,0").Split(',').Select(x=>int.TryParse(x,out var n)?Math.Clamp(n,0,5):0).ToArray();
 if(appearance.Length!=4) appearance=[0,0,0,0];
 string picture=S(p,"picture");
 var appearancePanel=new WrapPanel();panel.Children.Add(appearancePanel);
 var options=new[]{new[]{"Hell","Sand","Honig","Bronze","Braun","Dunkel"},new[]{"Kurz","Locken","Seitenscheitel","Lang","Kappe","Ohne"},
  new[]{"Schwarz","Braun","Blond","Rot","Grau","Blau"},new[]{"CYDANIX Blau","Cyan","Rot","Grün","Violett","Weiß"}};
 // index copies i so each selector's closure writes its own slot of appearance.
 for(int i=0;i<4;i++){int index=i;var select=new ComboBox{Width=145,Margin=new Thickness(0,0,10,14),ItemsSource=options[i],SelectedIndex=appearance[i]};
  select.SelectionChanged+=(_,_)=>{ appearance[index]=select.SelectedIndex;preview.Content=AvatarArt.Create(string.Join(',',appearance),picture);};
  appearancePanel.Children.Add(select);}
 var imageActions=new WrapPanel();panel.Children.Add(imageActions);
 imageActions.Children.Add(Action("Profilbild wählen",()=>{
  var dlg=new Microsoft.Win32.OpenFileDialog{Filter="Bilder|*.png;*.jpg;*.jpeg",Title="Eigenes Profilbild auswählen"};
  if(dlg.ShowDialog()!=true)return Task.CompletedTask;
  // The thrown IOException reaches Action, which shows its text in the message line.
  if(new FileInfo(dlg.FileName).Length>10*1024*1024)throw new IOException("Bild maximal 10 MB.");
  // OnLoad reads the whole file at once and Freeze makes the bitmap immutable; the decode at width
  // 256 is then drawn into a 256×256 square, so the result always has square dimensions.
  var source=new BitmapImage();source.BeginInit();source.CacheOption=BitmapCacheOption.OnLoad;source.DecodePixelWidth=256;source.UriSource=new Uri(dlg.FileName);source.EndInit();source.Freeze();
  var visual=new DrawingVisual();using(var context=visual.RenderOpen())context.DrawImage(source,new Rect(0,0,256,256));
  var bitmap=new RenderTargetBitmap(256,256,96,96,PixelFormats.Pbgra32);bitmap.Render(visual);
  var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
  // picture now holds the base64 PNG that "Profil speichern" sends.
  using var stream=new MemoryStream();encoder.Save(stream);picture=Convert.ToBase64String(stream.ToArray());
  preview.Content=AvatarArt.Create(string.Join(',',appearance),picture);return Task.CompletedTask;
 }));
 // An empty picture makes AvatarArt show the composed character instead of an uploaded image.
 imageActions.Children.Add(Action("Charakter als Profilbild",()=>{picture="";preview.Content=AvatarArt.Create(string.Join(',',appearance),picture);return Task.CompletedTask;}));
 // A server value not in the three options leaves nothing selected, and saving then sends
 // "friends".
 var visibility=new ComboBox{ItemsSource=new[]{"private","friends","public"},SelectedItem=S(p,"visibility","friends"),Margin=new Thickness(0,0,0,14)};
 panel.Children.Add(Text("Profil sichtbar für: private = nur ich · friends = Freunde · public = angemeldete Nutzer",12));panel.Children.Add(visibility);
 var showStats=new CheckBox{Content="Spielstatistiken im freigegebenen Profil anzeigen",IsChecked=Flag(p,"showStats"),Margin=new Thickness(0,0,0,12)};
 var receipts=new CheckBox{Content="Lesebestätigungen an andere senden",IsChecked=Flag(p,"readReceipts"),Margin=new Thickness(0,0,0,16)};
 panel.Children.Add(showStats);panel.Children.Add(receipts);
 // Sends every profile field in one PUT, then shows a toast, refreshes the shell avatar when a
 // shell exists, and reloads the page to show the stored state.
 panel.Children.Add(Action("Profil speichern",async()=>{await AppState.Client.Api.SendAsync(HttpMethod.Put,"api/community/profile",new{about=about.Text,favorite=favorite.Text,visibility=visibility.SelectedItem?.ToString()??"friends",character=string.Join(',',appearance),picture,showStats=showStats.IsChecked==true,readReceipts=receipts.IsChecked==true});MainWindow.Instance.ShowToast("Profil gespeichert.",false);if(ShellView.Instance is not null)await ShellView.Instance.RefreshAvatar();await Load();}));
}
/// <summary>
/// Each post kind gets its own card title; devlog, and any unknown kind, fall to the studio
/// heading.
/// </summary>
async Task Posts(string kind){ string title=kind switch{"event"=>"Gemeinsame Spielabende","idea"=>"Roadmap & Community-Ideen","feedback"=>"Feedback und Bearbeitungsstatus",_=>"Einblicke aus dem Studio"};
 var panel=Card(title);
 if(kind=="feedback")panel.Children.Add(Text("Dein Feedback ist nur für dich und berechtigte Support-/Admin-Konten sichtbar."));
 // The entry form appears for every kind except devlog, which only the Admin role may write.
 if(kind!="devlog"||AppState.User.Role=="Admin"){var name=Input(panel,"Titel","",120);var body=Input(panel,"Beschreibung","",4000,true);string image="";
  if(kind=="devlog")panel.Children.Add(Action("Beitragsbild wählen",()=>{
   var dlg=new Microsoft.Win32.OpenFileDialog{Filter="Bilder|*.png;*.jpg;*.jpeg"};if(dlg.ShowDialog()!=true)return Task.CompletedTask;
   if(new FileInfo(dlg.FileName).Length>10*1024*1024)throw new IOException("Bild maximal 10 MB.");
   var source=new BitmapImage();source.BeginInit();source.CacheOption=BitmapCacheOption.OnLoad;source.DecodePixelWidth=512;source.UriSource=new Uri(dlg.FileName);source.EndInit();source.Freeze();
   // Decoded at width 512 and drawn into a 320×180 frame, which is the image size stored on the
   // post.
   var visual=new DrawingVisual();using(var context=visual.RenderOpen())context.DrawImage(source,new Rect(0,0,320,180));
   var bitmap=new RenderTargetBitmap(320,180,96,96,PixelFormats.Pbgra32);bitmap.Render(visual);
   var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
   using var stream=new MemoryStream();encoder.Save(stream);image=Convert.ToBase64String(stream.ToArray());
   MainWindow.Instance.ShowToast("Beitragsbild ausgewählt.",false);return Task.CompletedTask;}));
  // Only events get a start field, prefilled with this time tomorrow.
  TextBox? dateBox=kind=="event"?Input(panel,"Beginn (lokale Zeit, TT.MM.JJJJ HH:mm)",DateTime.Now.AddDays(1).ToString("dd.MM.yyyy HH:mm"),40):null;
  if(dateBox is not null){var calendar=new Calendar{SelectedDate=DateTime.Today.AddDays(1),HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,0,14)};
   // Picking a calendar day overwrites the field with that day at 19:00.
   calendar.SelectedDatesChanged+=(_,_)=>{if(calendar.SelectedDate is {} selected)dateBox.Text=selected.ToString("dd.MM.yyyy")+" 19:00";};
   panel.Children.Add(calendar);}
  panel.Children.Add(Action(kind=="feedback"?"Feedback senden":"Veröffentlichen",async()=>{DateTimeOffset? parsedDate=null;
   // The text must match dd.MM.yyyy HH:mm exactly and is read as local time, then sent in UTC.
   // Example: 19:00 on a machine at UTC+1 is sent as 18:00 UTC.
   if(dateBox is not null) { if(!DateTime.TryParseExact(dateBox.Text,"dd.MM.yyyy HH:mm",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var localStart))throw new IOException("Datum bitte als TT.MM.JJJJ HH:mm eingeben.");parsedDate=new DateTimeOffset(localStart).ToUniversalTime(); }
   // Non-event posts send a null start, and image stays "" when no picture was chosen.
   await Post("posts",new{kind,title=name.Text,body=body.Text,startsAt=parsedDate,image});await Load();}));}
 var data=await Get("posts?kind="+kind);
 foreach(var post in data.EnumerateArray()){var card=Card(S(post,"title"));card.Children.Add(Text(S(post,"body")));card.Children.Add(Text("Status: "+S(post,"status"),12));
  // A post image that fails to decode is skipped and the post is shown without it. OnLoad copies
  // the data before the stream is disposed.
  if(!string.IsNullOrEmpty(S(post,"image"))) { try { using var stream=new MemoryStream(Convert.FromBase64String(S(post,"image")));var bitmap=new BitmapImage();bitmap.BeginInit();bitmap.CacheOption=BitmapCacheOption.OnLoad;bitmap.StreamSource=stream;bitmap.EndInit();bitmap.Freeze();card.Children.Add(new Image{Source=bitmap,MaxHeight=260,Stretch=Stretch.UniformToFill,HorizontalAlignment=HorizontalAlignment.Left,
   Margin=new Thickness(0,0,0,14)});}catch{} }
  Guid id=Id(post);var row=new WrapPanel();card.Children.Add(row);
  // The same endpoint serves both casting and withdrawing a vote; the label follows the server's
  // voted flag.
  if(kind=="idea")row.Children.Add(Action((Flag(post,"voted")?"Stimme zurücknehmen":"Dafür stimmen")+" · "+S(post,"votes"),async()=>{await Post($"posts/{id}/vote");await Load();}));
  // Event posts must carry startsAt, since GetProperty throws otherwise and Load reports it.
  if(kind=="event"){card.Children.Add(Text("Beginn: "+post.GetProperty("startsAt").GetDateTimeOffset().ToLocalTime().ToString("dd.MM.yyyy HH:mm")+" · Anmeldungen: "+S(post,"participants")));
   row.Children.Add(Action(Flag(post,"joined")?"Abmelden":"Teilnehmen",async()=>{await Post($"posts/{id}/join");await Load();}));}
  // Admin and Support accounts get a status picker preset to the post's current status.
  if(AppState.User.Role is "Admin" or "Support"){var state=new ComboBox{ItemsSource=new[]{"open","planned","working","done","declined"},SelectedItem=S(post,"status"),Width=120,Margin=new Thickness(0,0,8,8)};
   row.Children.Add(state);row.Children.Add(Action("Status setzen",async()=>{await AppState.Client.Api.PatchAsync($"api/community/posts/{id}",new{status=state.SelectedItem?.ToString()});await Load();}));}
  // The post's owner or an Admin may delete it, after a confirmation dialog.
  if(S(post,"ownerId")==AppState.User.Id.ToString()||AppState.User.Role=="Admin")row.Children.Add(Action("Entfernen",async()=>{if(await MainWindow.Instance.Confirm("Beitrag entfernen?","Der Beitrag und zugehörige Stimmen/Anmeldungen werden gelöscht.","Entfernen",true)){await AppState.Client.Api.DeleteAsync($"api/community/posts/{id}");await Load();}}));}
 // The empty notice goes into the form card at the top, not into a separate card.
 if(data.GetArrayLength()==0)panel.Children.Add(Text("Noch keine Einträge vorhanden."));
}
/// <summary>
/// The creation form lists every friend as a checkbox and sends the ids of the checked ones with
/// the group name.
/// </summary>
async Task Rooms(){var panel=Card("Gruppenchats");var name=Input(panel,"Neuer Gruppenname","",60);var friends=new List<(Guid,CheckBox)>();foreach(var f in (await CurrentPage(SocialApi.SyncAsync(AppState.Client))).Friends){var box=new CheckBox{Content=f.Person.Name,Margin=new Thickness(0,0,0,8)};friends.Add((f.Person.UserId,box));panel.Children.Add(box);}panel.Children.Add(Text("Ausgewählte Freunde erhalten eine Einladung und treten erst nach eigener Bestätigung bei.",12));panel.Children.Add(Action("Gruppe erstellen",async()=>{await Post("rooms",new{name=name.Text,friends=friends.Where(x=>x.Item2.IsChecked==true).Select(x=>x.Item1).ToArray()});await Load();}));
 // One card per room, titled with its name and unread count.
 foreach(var room in (await Get("rooms")).EnumerateArray()){var card=Card(S(room,"name")+" · "+S(room,"unread")+" ungelesen");Guid id=Id(room,"id");
  // Accepted rooms open the chat; pending invitations offer acceptance instead.
  if(Flag(room,"accepted"))card.Children.Add(Action("Chat öffnen",()=>OpenRoom(id,S(room,"name")))); else card.Children.Add(Action("Einladung annehmen",async()=>{await Post($"rooms/{id}/accept");await Load();}));
  // The same DELETE dissolves the room for its owner and leaves or declines it for everyone else.
  card.Children.Add(Action(S(room,"ownerId")==AppState.User.Id.ToString()?"Gruppe auflösen":"Verlassen / Einladung ablehnen",async()=>{if(await MainWindow.Instance.Confirm("Gruppe verlassen?","Als Gruppeninhaber löst du die Gruppe und ihren Chatverlauf auf.","Bestätigen",false)){await AppState.Client.Api.DeleteAsync("api/community/rooms/"+id);await Load();}}));}}
/// <summary>
/// Replaces the body without changing _page or _loadSerial, so the sidebar still shows the chat
/// section; _liveRefresh is cleared first so a tick cannot run during the rebuild.
/// </summary>
async Task OpenRoom(Guid id,string name){_liveRefresh=null;_body.Children.Clear();var panel=Card(name);panel.Children.Add(Action("Zur Gruppenliste",Load));var transcript=new StackPanel();var scroll=new ScrollViewer{Content=transcript,Height=280,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};panel.Children.Add(scroll);
 // Records whether the view was within 20 pixels of the bottom before rebuilding, so only a reader
 // already at the end is scrolled to new messages.
 async Task Refresh(){var data=await Get($"rooms/{id}/messages");var members=data.GetProperty("members").EnumerateArray().ToArray();bool bottom=scroll.ScrollableHeight-scroll.VerticalOffset<20;transcript.Children.Clear();long last=0;
  foreach(var m in data.GetProperty("messages").EnumerateArray()){last=m.GetProperty("id").GetInt64();
   // For the user's own messages, counts other members whose readThrough is at least this
   // message's id. Example: readThrough 40 and 42 against message 41 gives "gelesen von 1"; zero
   // readers shows "gesendet".
   string receipt="";if(S(m,"userId")==AppState.User.Id.ToString()){var readers=members.Count(x=>S(x,"id")!=AppState.User.Id.ToString()&&long.TryParse(S(x,"readThrough"),out var r)&&r>=last);receipt=readers<=0?" · gesendet":$" · gelesen von {readers}";}
   transcript.Children.Add(Text($"{S(m,"name")} · {m.GetProperty("at").GetDateTimeOffset().ToLocalTime():HH:mm}{receipt}\n{S(m,"text")}"));}
  // The read marker is posted only while the view is visible and the window active, so background
  // polls do not mark messages read.
  if(IsVisible&&MainWindow.Instance.IsActive&&last>0)await Post($"rooms/{id}/read",new{through=last});if(bottom)scroll.ScrollToEnd();}
 var input=Input(panel,"Nachricht","",1000,true);var smileys=new WrapPanel();panel.Children.Add(smileys);
 foreach(var smiley in new[]{"😀","😂","❤️","👍","🎉","🎮","🏆","👋"})smileys.Children.Add(Action(smiley,()=>{input.Text+=smiley;input.Focus();input.CaretIndex=input.Text.Length;return Task.CompletedTask;}));
 // Whitespace-only text is not sent; after sending, the field is cleared and the transcript
 // refreshed at once instead of waiting for the timer.
 panel.Children.Add(Action("Senden",async()=>{if(!string.IsNullOrWhiteSpace(input.Text)){await Post($"rooms/{id}/messages",new{text=input.Text});input.Text="";await Refresh();}}));
 await Refresh();
 // Set only after the first refresh succeeds, so the three-second timer then keeps the transcript
 // current.
 _liveRefresh=Refresh;}
void Downloads(){var panel=Card("Download-Zentrale");panel.Children.Add(Text("Spielinstallationen werden nacheinander ausgeführt. Ein laufendes Spiel bleibt unberührt."));
 // Offers fixed limits; a saved value not in the list leaves the box empty.
 var limit=new ComboBox{ItemsSource=new[]{0,2,5,10,25,50,100,250,500,1000},SelectedItem=AppState.Settings.DownloadLimitMbps,Width=160,HorizontalAlignment=HorizontalAlignment.Left};
  panel.Children.Add(Text("Geschwindigkeitslimit in Mbit/s (0 = unbegrenzt, gilt ab dem nächsten Download)",12));panel.Children.Add(limit);
  // No selection is saved as 0, which the label describes as unlimited.
  panel.Children.Add(Action("Limit speichern",()=>{AppState.Settings.DownloadLimitMbps=(int)(limit.SelectedItem??0);AppState.Save();MainWindow.Instance.ShowToast("Limit gespeichert.",false);return Task.CompletedTask;}));
 var rows=new StackPanel();panel.Children.Add(rows);
 // Rebuilds the list from all operations with a kind other than None on every call, so timer ticks
 // keep the figures current.
 Task Refresh(){rows.Children.Clear();foreach(var op in GameOps.All.Where(x=>x.Kind!=OpKind.None).ToArray()){var progress=op.Progress;rows.Children.Add(Text(op.Slug+" · "+op.Kind));
   if(progress is not null){rows.Children.Add(Text($"{AppState.Bytes(progress.BytesDone)} / {AppState.Bytes(progress.BytesTotal)} · {AppState.Bytes((long)progress.BytesPerSecond)}/s"));
    // Remaining time is remaining bytes divided by the current rate. Example: 600 MB left at 10
    // MB/s gives 60 s, shown as 00:01:00.
    if(progress.BytesPerSecond>0)rows.Children.Add(Text("Geschätzte Restzeit: "+TimeSpan.FromSeconds(Math.Max(0,progress.BytesTotal-progress.BytesDone)/progress.BytesPerSecond).ToString(@"hh\:mm\:ss"),12));}
   // Cancel is offered only for operations that carry a cancellation source.
   if(op.Cts is not null)rows.Children.Add(Action("Abbrechen",()=>{op.Cts?.Cancel();return Task.CompletedTask;}));}
  if(rows.Children.Count==0)rows.Children.Add(Text("Keine aktiven Downloads. Wähle in der Bibliothek ein Spiel zum Installieren oder Aktualisieren."));return Task.CompletedTask;}
 // Refresh completes synchronously, so the list is filled before the timer takes over.
 _=Refresh();_liveRefresh=Refresh;
}
void Saves() { var panel=Card("Unparteiisch · Spielstand-Sicherung");
 panel.Children.Add(Text("Lokale ZIP-Sicherungen auf diesem Rechner. Vor einer Wiederherstellung wird der bisherige Stand zusätzlich gesichert. Das Spiel muss geschlossen sein."));
 var automatic=new CheckBox{Content="Automatisch vor Spielstart und Installation sichern",IsChecked=AppState.Settings.AutoSaveBackup,Margin=new Thickness(0,0,0,16)};
 automatic.Click+=(_,_)=>{AppState.Settings.AutoSaveBackup=automatic.IsChecked==true;AppState.Save();};panel.Children.Add(automatic);
 // Backing up is refused while a play or download operation is active for this game.
 panel.Children.Add(Action("Jetzt sichern",async()=>{var operation=GameOps.Get("unparteiisch");if(operation.Kind!=OpKind.None)throw new IOException("Spiel oder Download ist aktiv.");
  // A null result means no save files were found in the known locations.
  var backup=await SaveBackups.CreateAsync("unparteiisch");MainWindow.Instance.ShowToast(backup is null?"Keine Spielstände an den bekannten Speicherorten gefunden.":"Spielstände gesichert.",false);await Load();}));
 // Shows at most 30 backups, in the order SaveBackups.List returns them.
 foreach(var file in SaveBackups.List("unparteiisch").Take(30)){var row=new WrapPanel();row.Children.Add(Text(File.GetLastWriteTime(file).ToString("dd.MM.yyyy HH:mm:ss")+" · "+AppState.Bytes(new FileInfo(file).Length)));
 // Restoring runs only after confirmation, then the list is reloaded.
 row.Children.Add(Action("Wiederherstellen",async()=>{if(await MainWindow.Instance.Confirm("Spielstände wiederherstellen?","Dateien aus dieser Sicherung ersetzen die entsprechenden aktuellen Spielstände. Der aktuelle Stand wird zuvor gesichert.","Wiederherstellen",false)){await SaveBackups.RestoreAsync("unparteiisch",file);MainWindow.Instance.ShowToast("Wiederherstellung abgeschlossen.",false);await Load();}}));panel.Children.Add(row);}
 panel.Children.Add(Text("Speicherort: "+SaveBackups.Folder("unparteiisch"),12));}
void Gallery() { var panel=Card("Deine Screenshot-Galerie");panel.Children.Add(Text("Bilder bleiben lokal. Importiere eigene Spielmomente; es wird nichts automatisch veröffentlicht."));
 // Creates the local gallery folder if it does not exist yet.
 string folder=Path.Combine(AppState.DataDir,"Gallery");Directory.CreateDirectory(folder);
 panel.Children.Add(Action("Bilder hinzufügen",async()=>{var dlg=new Microsoft.Win32.OpenFileDialog{Filter="Bilder|*.png;*.jpg;*.jpeg",Multiselect=true};if(dlg.ShowDialog()!=true)return;
  // At most 30 files per import; a file over 20 MB throws, so images before it are already stored
  // and the page is not reloaded.
  foreach(string file in dlg.FileNames.Take(30)){if(new FileInfo(file).Length>20*1024*1024)throw new IOException("Ein Bild ist größer als 20 MB.");
   // Each image is decoded at width 1600 and re-encoded as PNG under a random GUID name, so
   // imports never overwrite each other.
   var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.DecodePixelWidth=1600;image.UriSource=new Uri(file);image.EndInit();image.Freeze();
   var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(image));using var stream=File.Create(Path.Combine(folder,Guid.NewGuid()+".png"));encoder.Save(stream);}await Load();}));
 var wrap=new WrapPanel();panel.Children.Add(wrap);
 // Shows the 100 newest PNGs by last write time.
 foreach(var file in Directory.EnumerateFiles(folder,"*.png").OrderByDescending(File.GetLastWriteTimeUtc).Take(100)){
  var tile=new StackPanel{Width=250,Margin=new Thickness(0,0,16,16)};var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.DecodePixelWidth=250;image.UriSource=new Uri(file);image.EndInit();image.Freeze();
  tile.Children.Add(new Image{Source=image,Height=150,Stretch=Stretch.UniformToFill});
  // Opens the file with the shell's default viewer.
  tile.Children.Add(Action("Ansehen",()=>{Process.Start(new ProcessStartInfo(file){UseShellExecute=true});return Task.CompletedTask;}));wrap.Children.Add(tile);}
}
/// <summary>
/// Reports OS version, architecture, logical core count and the ComputerStatus text before the
/// per-game cards.
/// </summary>
async Task Pc(){var panel=Card("PC-Check");panel.Children.Add(Text($"{Environment.OSVersion} · {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture} · {Environment.ProcessorCount} logische CPU-Kerne"));panel.Children.Add(Text(new ComputerStatus().Read()));
 // Checks the drive holding each game's install folder against the size of the game's first
 // channel, or 0 when it has none.
 foreach(var game in await CurrentPage(AppState.Client.LibraryAsync())) { var card=Card(game.Name);var drive=new DriveInfo(Path.GetPathRoot(Path.GetFullPath(AppState.InstallDir(game.Slug)))!);long package=game.Channels.FirstOrDefault()?.Size??0;
  card.Children.Add(Text($"Laufwerk {drive.Name}: {AppState.Bytes(drive.AvailableFreeSpace)} frei · Paketgröße {AppState.Bytes(package)}"));
  // Requires the package size plus 1 GiB of free space. Example: a 4 GiB package needs more than 5
  // GiB free.
  card.Children.Add(Text(drive.AvailableFreeSpace>package+1024L*1024*1024?"✓ Platz für eine vollständige Installation plus Reserve vorhanden.":"⚠ Für eine vollständige Neuinstallation ist möglicherweise zu wenig Platz vorhanden."));
  card.Children.Add(Text("Eine verbindliche Leistungsbewertung ist noch nicht möglich: verifizierte Mindestanforderungen und GPU-Benchmarks sind nicht hinterlegt.",12));}
}
}
