/*
 * Puts a WPF page in front of a password vault. It shows a lock screen until a master password
 * creates or unlocks the vault, then lists entries with search and edits the selected one in a
 * side editor, writing changes back through the vault's Save. A one-second timer drives both the
 * five-minute idle auto-lock and the live TOTP code, and mouse or key activity anywhere in the
 * page resets the idle clock. The selected entry lives in _current, which editor actions read and
 * Lock clears. The masked and plain password boxes are kept in step through the _syncing guard.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Dranoto.Core.Vault;

namespace Dranoto.App.Pages
{
 public partial class VaultPage : UserControl,IPage
 {
  private readonly PasswordVault _vault=new PasswordVault();
  /// <summary>
  /// One timer ticks every second for the page's whole lifetime; it is started in the constructor
  /// and never stopped here.
  /// </summary>
  private readonly DispatcherTimer _tick=new DispatcherTimer{Interval=System.TimeSpan.FromSeconds(1)};
  private static readonly System.TimeSpan AutoLock=System.TimeSpan.FromMinutes(5);
  /// <summary>
  /// Reset by the preview mouse and key handlers and after a successful unlock, then compared
  /// against AutoLock on every tick.
  /// </summary>
  private System.DateTime _lastActivity=System.DateTime.Now;
  /// <summary>
  /// Null means the editor holds a new, unsaved entry or nothing, so Save_Click creates and adds a
  /// fresh VaultEntry.
  /// </summary>
  private VaultEntry _current;
  /// <summary>
  /// True while text is being copied between EPass and EPassPlain, so the other box's change
  /// handler returns early instead of copying back in a loop.
  /// </summary>
  private bool _syncing;

  public VaultPage()
  {
   InitializeComponent();
   _tick.Tick+=(_,__)=>
   {
    // The idle check runs before the TOTP update, so a lock on this tick leaves IsUnlocked false
    // and the code display is blanked in the same tick.
    if(_vault.IsUnlocked&&System.DateTime.Now-_lastActivity>AutoLock)Lock();
    // A null result from Totp shows "invalid"; recomputing every second lets the code roll over
    // without user action.
    if(_vault.IsUnlocked&&!string.IsNullOrWhiteSpace(ETotp.Text))TotpCode.Text=PasswordVault.Totp(ETotp.Text)??"invalid";
    else TotpCode.Text="";
   };
   _tick.Start();
   // Preview events tunnel from the page down, so activity over any child control counts toward
   // keeping the vault open.
   PreviewMouseMove+=(_,__)=>_lastActivity=System.DateTime.Now;
   PreviewKeyDown+=(_,__)=>_lastActivity=System.DateTime.Now;
  }

  /// <summary>
  /// Switches to the lock screen only when locked, so returning to the page while unlocked keeps
  /// the open view.
  /// </summary>
  public System.Threading.Tasks.Task OnShownAsync(){if(!_vault.IsUnlocked)ShowLocked();return System.Threading.Tasks.Task.CompletedTask;}

  private void ShowLocked()
  {
   OpenView.Visibility=Visibility.Collapsed;LockedView.Visibility=Visibility.Visible;
   // Whether a vault exists decides between create mode, which shows the second password box, and
   // unlock mode.
   bool exists=PasswordVault.Exists;
   LockTitle.Text=exists?"Vault locked":"Create your vault";
   LockSub.Text=exists?"Enter your master password.":"Choose a master password (10+ characters). It encrypts everything with AES-256 and can't be recovered if you forget it - write it down somewhere safe.";
   Master2.Visibility=exists?Visibility.Collapsed:Visibility.Visible;
   UnlockBtn.Content=exists?"Unlock":"Create vault";
   LockError.Text="";Master.Clear();Master2.Clear();Master.Focus();
  }

  private void Master_KeyDown(object sender,System.Windows.Input.KeyEventArgs e){if(e.Key==System.Windows.Input.Key.Enter)Unlock_Click(sender,e);}

  private async void Unlock_Click(object sender,System.Windows.RoutedEventArgs e)
  {
   LockError.Text="";
   string pw=Master.Password;
   try
   {
    if(!PasswordVault.Exists)
    {
     // Only the match is checked here; anything Create throws surfaces in LockError through the
     // catch below.
     if(pw!=Master2.Password){LockError.Text="Passwords don't match.";return;}
     // Create and Unlock run on a worker thread so the UI stays responsive, and execution resumes
     // on the UI thread after the await.
     await System.Threading.Tasks.Task.Run(()=>_vault.Create(pw));
    }
    else
    {
     UnlockBtn.Content="Unlocking…";
     bool ok=await System.Threading.Tasks.Task.Run(()=>_vault.Unlock(pw));
     // Restored before the result check so the label resets on both success and failure; the catch
     // resets it when Unlock throws.
     UnlockBtn.Content="Unlock";
     if(!ok){LockError.Text="Wrong master password.";return;}
    }
   }
   catch(System.Exception ex){UnlockBtn.Content="Unlock";LockError.Text=ex.Message;return;}
   // Reached only after a successful create or unlock, so the master password is not left in the
   // boxes.
   Master.Clear();Master2.Clear();
   _lastActivity=System.DateTime.Now;
   LockedView.Visibility=Visibility.Collapsed;OpenView.Visibility=Visibility.Visible;
   RefreshList();
  }

  private void Lock()
  {
   _vault.Lock();_current=null;ClearEditor();ShowLocked();
  }
  private void Lock_Click(object sender,RoutedEventArgs e)=>Lock();

  // ---- list / search ----
  private void RefreshList()
  {
   string q=Search.Text.Trim();
   // An empty query keeps every entry; otherwise it is a case-insensitive substring match on
   // title, username or URL, sorted by title, so "mail" matches a title "Webmail".
   var items=new System.Collections.Generic.List<VaultEntry>(_vault.Entries.Where(x=>q.Length==0||x.Title.Contains(q,System.StringComparison.OrdinalIgnoreCase)||x.Username.Contains(q,System.StringComparison.OrdinalIgnoreCase)||x.Url.Contains(q,System.StringComparison.OrdinalIgnoreCase)).OrderBy(x=>x.Title,System.StringComparer.OrdinalIgnoreCase));
   List.ItemsSource=items;
   // A score of 1 or less counts as weak, the same threshold UpdateStrength colours as Bad.
   int weak=_vault.Entries.Count(x=>PasswordVault.Strength(x.Password).score<=1);
   // Counts entries, not groups: three entries sharing one password add 3. Empty passwords are
   // excluded even though they would group together.
   int reused=_vault.Entries.GroupBy(x=>x.Password).Where(g=>g.Count()>1&&g.Key.Length>0).Sum(g=>g.Count());
   // A null BreachCount, meaning not checked since the last password change, is not greater than 0
   // and is not counted.
   int breached=_vault.Entries.Count(x=>x.BreachCount>0);
   VaultSummary.Text=$"{_vault.Entries.Count} logins · {weak} weak · {reused} reused · {breached} found in breaches · auto-locks after 5 min idle";
   // Reselects by Id after ItemsSource is replaced. If the search hides the entry, the selection
   // becomes null and the editor keeps showing it.
   if(_current!=null)List.SelectedItem=items.FirstOrDefault(i=>i.Id==_current.Id);
  }

  private void Search_Changed(object sender,TextChangedEventArgs e)=>RefreshList();

  private void List_SelectionChanged(object sender,SelectionChangedEventArgs e)
  {
   // A null selection leaves the editor contents untouched rather than clearing them.
   if(List.SelectedItem is not VaultEntry v)return;
   _current=v;
   ETitle.Text=v.Title;EUser.Text=v.Username;EUrl.Text=v.Url;ENotes.Text=v.Notes;ETotp.Text=v.TotpSecret;
   SetPassword(v.Password);
   // Appended after SetPassword because UpdateStrength rewrites Strength.Text.
   if(v.BreachCount>0)Strength.Text+=$"  ·  ⚠ seen in {v.BreachCount:N0} data breaches - change it!";
  }

  private void ClearEditor()
  {
   ETitle.Text=EUser.Text=EUrl.Text=ENotes.Text=ETotp.Text="";
   SetPassword("");
  }

  // ---- password box syncing (PasswordBox can't be databound) ----
  private void SetPassword(string p)
  {
   _syncing=true;EPass.Password=p;EPassPlain.Text=p;_syncing=false;
   UpdateStrength(p);
  }
  /// <summary>
  /// Reads whichever box is visible; syncing normally keeps both holding the same text.
  /// </summary>
  private string CurrentPassword=>EPassPlain.Visibility==Visibility.Visible?EPassPlain.Text:EPass.Password;
  private void EPass_Changed(object sender,RoutedEventArgs e)
  {if(_syncing)return;_syncing=true;EPassPlain.Text=EPass.Password;_syncing=false;UpdateStrength(EPass.Password);}
  private void EPassPlain_Changed(object sender,TextChangedEventArgs e)
  {if(_syncing)return;_syncing=true;EPass.Password=EPassPlain.Text;_syncing=false;UpdateStrength(EPassPlain.Text);}
  private void UpdateStrength(string p)
  {
   var (score,label)=PasswordVault.Strength(p);
   Strength.Text=p.Length==0?"":"Strength: "+label;
   // Scores 0–1 show Bad, 2 shows Warn, and anything higher shows Good.
   Strength.Foreground=score<=1?Ui.Brush("Bad"):score==2?Ui.Brush("Warn"):Ui.Brush("Good");
  }

  // ---- editor actions ----
  private void New_Click(object sender,RoutedEventArgs e)
  {_current=null;List.SelectedItem=null;ClearEditor();SetPassword(PasswordVault.Generate(20));ETitle.Focus();}

  private void Save_Click(object sender,RoutedEventArgs e)
  {
   if(string.IsNullOrWhiteSpace(ETitle.Text)){Ui.Info("Give the login a name.");return;}
   // A new entry is added to the list before its fields are filled, and everything is persisted by
   // the Save at the end.
   if(_current==null){_current=new VaultEntry();_vault.Entries.Add(_current);}
   // Compared before Password is overwritten, so a changed password drops its stale breach count
   // until the next check.
   if(_current.Password!=CurrentPassword)_current.BreachCount=null; // re-check
   _current.Title=ETitle.Text.Trim();_current.Username=EUser.Text.Trim();
   _current.Password=CurrentPassword;_current.Url=EUrl.Text.Trim();
   _current.Notes=ENotes.Text;_current.TotpSecret=ETotp.Text.Trim();
   _current.Modified=System.DateTime.Now;
   _vault.Save();RefreshList();
  }

  private void Delete_Click(object sender,RoutedEventArgs e)
  {
   // Nothing happens without a selected entry, and the confirmation is asked only when there is
   // one.
   if(_current==null||!Ui.Confirm($"Delete '{_current.Title}' from the vault?","Dranoto"))return;
   _vault.Entries.Remove(_current);_vault.Save();_current=null;ClearEditor();RefreshList();
  }

  private void Show_Click(object sender,RoutedEventArgs e)
  {
   // Toggles: the plain box is shown when it is currently hidden, and vice versa.
   bool show=EPassPlain.Visibility!=Visibility.Visible;
   EPassPlain.Visibility=show?Visibility.Visible:Visibility.Collapsed;
   EPass.Visibility=show?Visibility.Collapsed:Visibility.Visible;
   ((Button)sender).Content=show?"Hide":"Show";
  }
  private void Generate_Click(object sender,RoutedEventArgs e)=>SetPassword(PasswordVault.Generate(20));
  private void CopyUser_Click(object sender,RoutedEventArgs e)=>System.Windows.Clipboard.SetText(EUser.Text);
  private void CopyPass_Click(object sender,RoutedEventArgs e)
  {
   // An empty password copies nothing and starts no timer.
   string p=CurrentPassword;if(p.Length==0)return;
   System.Windows.Clipboard.SetText(p);
   // wipe the clipboard after 20s (if it still holds what we put there)
   var t=new DispatcherTimer{Interval=System.TimeSpan.FromSeconds(20)};
   // Clears only if the clipboard still holds this exact text, so anything copied since survives;
   // clipboard access errors are swallowed.
   t.Tick+=(_,__)=>{t.Stop();try{if(System.Windows.Clipboard.ContainsText()&&System.Windows.Clipboard.GetText()==p)System.Windows.Clipboard.Clear();}catch{}};
   t.Start();
  }

  private async void Breach_Click(object sender,RoutedEventArgs e)
  {
   await Ui.RunAsync(sender,async()=>
   {
    int hits=0;
    // ToList takes a snapshot before the awaits. Entries with empty passwords are skipped and keep
    // their old BreachCount.
    foreach(var v in _vault.Entries.Where(f=>f.Password.Length>0).ToList())
    {
     v.BreachCount=await PasswordVault.BreachCountAsync(v.Password);
     if(v.BreachCount>0)hits++;
     // A 150 ms pause between lookups spaces out requests; 40 entries spend at least 6 s in delays
     // alone.
     await System.Threading.Tasks.Task.Delay(150);
    }
    // Saved once after the loop so all new counts persist together.
    _vault.Save();RefreshList();
    Ui.Info(hits==0?"None of your passwords appear in known data breaches. 👍":$"{hits} password(s) appear in data breaches. Change those first - select one to see the count.");
   },"Checking…");
  }

  private void Import_Click(object sender,RoutedEventArgs e)
  {
   var f=new OpenFileDialog{Title="Password export (CSV)",Filter="CSV (*.csv)|*.csv"};
   if(f.ShowDialog()!=true)return;
   int n=_vault.ImportCsv(f.FileName);
   RefreshList();
   Ui.Info($"Imported {n} logins.\n\nNow DELETE the CSV file - it contains your passwords in plain text:\n{f.FileName}");
  }

  private void ChangeMaster_Click(object sender,RoutedEventArgs e)
  {
   string a=Ui.Prompt("New master password (10+ characters):","Change master password","",password:true);
   if(string.IsNullOrEmpty(a))return;
   // Same 10-character minimum as the create-mode text; an empty or cancelled prompt returns
   // silently.
   if(a.Length<10){Ui.Info("Use at least 10 characters.");return;}
   string b=Ui.Prompt("Repeat the new master password:","Change master password","",password:true);
   if(a!=b){Ui.Info("Passwords didn't match - nothing changed.");return;}
   _vault.ChangeMaster(a);
   Ui.Info("Master password changed.");
  }

  private void Passkeys_Click(object sender,RoutedEventArgs e)
  {
   // Opens the Windows Settings page for saved passkeys through its ms-settings URI.
   ShellLauncher.Open("ms-settings:savedpasskeys");
  }
 }
}
