/*
 * A full-screen, top-most form splits its screen: the left 60% shows a live desktop-compositor
 * thumbnail of a source window, and the right 40% shows a roster grid of scanned answers with four
 * A–D buttons for picking the correct answer. UpdateRoster pushes live snapshots in. The first
 * correct-answer choice freezes a copy of the roster into _answerRoster, and while that copy
 * exists UpdateRoster ignores new snapshots. Save or Cancel then runs the injected callbacks and,
 * once the reset callback succeeds, clears the frozen round. A timer hides the form after the
 * source window has been missing for three ticks. The Remote* members mirror the buttons for an
 * outside caller, and RemoteViewChanged is raised whenever button, result or saving state changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorbeNo;

/// <summary>
/// Closing by the user only hides the form, so one instance and its thumbnail registration can be
/// shown again; the thumbnail is released only in OnFormClosed.
/// </summary>
public sealed class BrileliaScanSplit : Form
{
    private static readonly Color Navy=Color.FromArgb(20,35,62);
    /// <summary>
    /// These sequential structs mirror the native RECT, SIZE and thumbnail-properties layouts, so
    /// field order must not change; the bool fields are marshalled as 4-byte Win32 BOOLs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct RectangleNative {public int Left,Top,Right,Bottom; public RectangleNative(int l,int t,int r,int b){Left=l;Top=t;Right=r;Bottom=b;}}
    [StructLayout(LayoutKind.Sequential)] private struct SizeNative {public int X,Y;}
    [StructLayout(LayoutKind.Sequential)] private struct ThumbnailProperties {public int dwFlags; public RectangleNative rcDestination; public RectangleNative rcSource; public byte opacity; [MarshalAs(UnmanagedType.Bool)] public bool fVisible; [MarshalAs(UnmanagedType.Bool)] public bool fSourceClientAreaOnly;}
    /// <summary>
    /// These flag bits tell DwmUpdateThumbnailProperties which fields to read; the source rectangle
    /// is not flagged, so the whole source window is drawn.
    /// </summary>
    private const int DWM_TNP_RECTDEST=1, DWM_TNP_VISIBLE=8, DWM_TNP_OPACITY=4;
    [DllImport("user32.dll")] static extern bool IsWindow(nint hWnd); [DllImport("user32.dll")] static extern bool IsWindowVisible(nint hWnd); [DllImport("user32.dll")] static extern bool IsIconic(nint hWnd);
    [DllImport("dwmapi.dll")] static extern int DwmRegisterThumbnail(nint destination,nint source,out nint thumbnail); [DllImport("dwmapi.dll")] static extern int DwmUnregisterThumbnail(nint thumbnail); [DllImport("dwmapi.dll")] static extern int DwmUpdateThumbnailProperties(nint thumbnail,ref ThumbnailProperties properties); [DllImport("dwmapi.dll")] static extern int DwmQueryThumbnailSourceSize(nint thumbnail,out SizeNative size);
    /// <summary>
    /// _thumbnail stays zero until RegisterPreview succeeds, and it is unregistered and zeroed
    /// again only in OnFormClosed.
    /// </summary>
    private readonly Screen _screen; private readonly nint _source; private readonly bool _isPptShow; private nint _thumbnail=IntPtr.Zero;
    private readonly Panel _right; private readonly TableLayoutPanel _table=new StableRosterTable{Dock=DockStyle.Fill,BackColor=Color.White,CellBorderStyle=TableLayoutPanelCellBorderStyle.Single,Padding=Padding.Empty,Margin=Padding.Empty};
    /// <summary>
    /// _rowLabels[i] always draws snapshot.Rows[i]; _rosterShape is the Mon-plus-ids key of the
    /// grid that is currently built.
    /// </summary>
    private readonly List<Label> _rowLabels=new(); private string _rosterShape="";
    /// <summary>
    /// Counts consecutive timer ticks on which the source was not visible; at the 1600 ms interval,
    /// three misses hide the form after about 4.8 s.
    /// </summary>
    private int _missingSourceChecks;
    private readonly Label _title,_count,_notice;
    private readonly System.Windows.Forms.Timer _watch;
    private readonly Action<bool> _arrow;
    public nint SourceWindow=>_source; public event Action? RemoteViewChanged;
    private bool _previewOK,_saving; private string _fingerprint="",_selectedCorrect="",_roundRecordId="";
    /// <summary>
    /// _currentRoster is the latest live snapshot; _answerRoster is the frozen copy taken at the
    /// first correct-answer choice, and while it is non-null the round counts as frozen.
    /// </summary>
    private BrileliaScanSnapshot? _currentRoster,_answerRoster;
    private readonly Panel _resultBar; private readonly Label _resultCorrect,_resultRate; private readonly Button _saveButton,_cancelButton; private readonly Button[] _answerButtons;
    private readonly Func<BrileliaScanSaveRequest,Task<(bool Ok,string Summary)>> _save; private readonly Func<Task> _resetRound; private readonly Func<bool,Task> _freezeRound; private readonly Action _returnToSlide;
    public bool IsSaving=>_saving;
    /// <summary>
    /// True only when at least one non-dropped row holds exactly one of A, B, C or D; a null roster
    /// gives false.
    /// </summary>
    public bool HasScanAnswers=>_currentRoster?.Rows.Any(x=>!x.Dropped&&x.Answer.Length==1&&"ABCD".Contains(x.Answer,StringComparison.Ordinal))==true;
    public bool HasCorrectChoice=>_selectedCorrect.Length==1;
    public string SelectedCorrect=>_selectedCorrect;
    /// <summary>
    /// The length check matters because string Contains accepts "" and substrings such as "AB",
    /// which would otherwise pass the letter test.
    /// </summary>
    public bool RemoteChooseCorrect(string letter){if(IsDisposed||!Visible||_saving||!HasScanAnswers||letter.Length!=1||!"ABCD".Contains(letter,StringComparison.Ordinal))return false;ChooseCorrect(letter);return true;}
    /// <summary>
    /// Does nothing unless a correct letter is chosen; SaveAnswerAsync also requires a frozen
    /// roster.
    /// </summary>
    public async Task RemoteSaveAsync(){if(!IsDisposed&&Visible&&!_saving&&HasCorrectChoice)await SaveAnswerAsync();}
    public async Task RemoteCancelAsync(){if(!IsDisposed&&Visible&&!_saving)await CancelAnswerAsync();}
    public BrileliaScanSplit(Screen screen,nint sourceWindow,bool isPptShow,Action<bool> arrow,Func<BrileliaScanSaveRequest,Task<(bool Ok,string Summary)>> save,Func<Task> resetRound,Func<bool,Task> freezeRound,Action returnToSlide)
    {
        _screen=screen;_source=sourceWindow;_isPptShow=isPptShow;_arrow=arrow;_save=save;_resetRound=resetRound;_freezeRound=freezeRound;_returnToSlide=returnToSlide;
        Text="BRILELIA · Danh sách quét thẻ";FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;TopMost=true;KeyPreview=true;
        // The form covers the whole screen's bounds, and with auto-scaling off every pixel size
        // below is used exactly as given.
        StartPosition=FormStartPosition.Manual;Bounds=screen.Bounds;BackColor=Color.Black;AutoScaleMode=AutoScaleMode.None;
        // The right panel takes 40% of the width (recomputed on Resize); the preview and notice
        // use the remaining 60%.
        _right=new Panel{BackColor=Color.FromArgb(245,248,252),Dock=DockStyle.Right,Width=(int)Math.Round(screen.Bounds.Width*0.40),Padding=new Padding(8,6,8,7)};Controls.Add(_right);
        var rightLayout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Margin=Padding.Empty,Padding=Padding.Empty,BackColor=Color.FromArgb(245,248,252)};
        rightLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        // Rows are the 82 px header, the 52 px answer bar and the roster table, which fills the
        // rest.
        rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,82));rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,52));rightLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        _right.Controls.Add(rightLayout);
        var header=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,ColumnCount=1,Padding=Padding.Empty,Margin=Padding.Empty,BackColor=Navy};
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));header.RowStyles.Add(new RowStyle(SizeType.Absolute,38));header.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        rightLayout.Controls.Add(header,0,0);
        _count=new Label{ForeColor=Color.FromArgb(191,219,254),Font=new Font("Segoe UI",10,FontStyle.Bold),Text="Đang chờ học sinh quét",Dock=DockStyle.Fill,Padding=new Padding(8,3,0,0),AutoEllipsis=true,TextAlign=ContentAlignment.MiddleLeft};
        header.Controls.Add(_count,0,0);
        var headerButtons=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,RowCount=1,BackColor=Navy,Padding=Padding.Empty,Margin=Padding.Empty};
        headerButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));headerButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));
        headerButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));headerButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));headerButtons.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        header.Controls.Add(headerButtons,0,1);
        _title=new Label{ForeColor=Color.White,Font=new Font("Segoe UI",16,FontStyle.Bold),Text="BRILELIA · Danh sách học sinh",Dock=DockStyle.Fill,Padding=new Padding(8,1,4,0),AutoEllipsis=true,TextAlign=ContentAlignment.MiddleLeft};
        // The title spans three of the four header columns, leaving the last column for the return
        // button.
        headerButtons.Controls.Add(_title,0,0);headerButtons.SetColumnSpan(_title,3);
        var returnButton=new Button{Text=isPptShow?"Trở lại slide":"Trở lại cửa sổ",Dock=DockStyle.Fill,Margin=new Padding(2,4,5,4),FlatStyle=FlatStyle.Flat,ForeColor=Color.White,BackColor=Color.FromArgb(14,140,110),Font=new Font("Segoe UI",9,FontStyle.Bold),Cursor=Cursors.Hand};
        returnButton.FlatAppearance.BorderSize=0;returnButton.Click+=(_,_)=>ReturnToSlide();headerButtons.Controls.Add(returnButton,3,0);

        var answerBar=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,RowCount=1,Margin=Padding.Empty,Padding=new Padding(1,3,1,3),BackColor=Color.FromArgb(224,235,251)};
        for(int i=0;i<4;i++)answerBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));answerBar.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        _answerButtons=new Button[4];
        for(int i=0;i<4;i++)
        {
            // letter is declared inside the loop, so each click handler captures its own letter
            // instead of a shared loop variable.
            string letter="ABCD"[i].ToString();
            // The answer buttons start disabled and are enabled by UpdateRoster once a snapshot
            // has A–D answers.
            var button=new Button{Text=letter,Dock=DockStyle.Fill,Margin=new Padding(2),FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",19,FontStyle.Bold),BackColor=Color.FromArgb(77,65,226),ForeColor=Color.White,Cursor=Cursors.Hand,Enabled=false,AccessibleName="Chọn đáp án đúng "+letter};
            button.FlatAppearance.BorderSize=0;button.Click+=(_,_)=>ChooseCorrect(letter);
            answerBar.Controls.Add(button,i,0);_answerButtons[i]=button;
        }
        rightLayout.Controls.Add(answerBar,0,1);
        rightLayout.Controls.Add(_table,0,2);
        // The result bar is added directly to the form and is not docked; PlaceResultBar positions
        // it over the preview area, and it stays hidden until a correct answer is chosen.
        _resultBar=new Panel{BackColor=Color.White,Visible=false,Height=78,BorderStyle=BorderStyle.FixedSingle};
        Controls.Add(_resultBar);
        var result=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=1,ColumnCount=4,Padding=new Padding(4),Margin=Padding.Empty,BackColor=Color.White};
        result.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,31));result.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,39));
        result.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,15));result.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,15));result.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        _resultBar.Controls.Add(result);
        _resultCorrect=new Label{Text="Đáp án đúng: -",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,Font=new Font("Segoe UI",16,FontStyle.Bold),ForeColor=Navy,BackColor=Color.FromArgb(239,246,255)};
        _resultRate=new Label{Text="Tỷ lệ đúng: 0/0 = 0%",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,Font=new Font("Segoe UI",14,FontStyle.Bold),ForeColor=Navy,BackColor=Color.White};
        _saveButton=new Button{Text="Lưu",Dock=DockStyle.Fill,Margin=new Padding(3,7,3,7),Font=new Font("Segoe UI",15,FontStyle.Bold),FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(43,102,239),ForeColor=Color.White,Cursor=Cursors.Hand};
        _saveButton.FlatAppearance.BorderSize=0;_saveButton.Click+=async(_,_)=>await SaveAnswerAsync();
        _cancelButton=new Button{Text="Hủy",Dock=DockStyle.Fill,Margin=new Padding(3,7,3,7),Font=new Font("Segoe UI",15,FontStyle.Bold),FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(240,244,251),ForeColor=Navy,Cursor=Cursors.Hand};
        _cancelButton.FlatAppearance.BorderColor=Color.FromArgb(200,210,225);_cancelButton.Click+=async(_,_)=>await CancelAnswerAsync();
        result.Controls.Add(_resultCorrect,0,0);result.Controls.Add(_resultRate,1,0);result.Controls.Add(_saveButton,2,0);result.Controls.Add(_cancelButton,3,0);
        // The notice covers the preview area and is hidden by RegisterPreview when the thumbnail
        // registers.
        _notice=new Label{Text="Đang tải danh sách học sinh...",TextAlign=ContentAlignment.MiddleCenter,Font=new Font("Segoe UI",17,FontStyle.Bold),ForeColor=Color.LightGray,BackColor=Color.Black,AutoSize=false};
        Controls.Add(_notice);_notice.BringToFront();
        _watch=new System.Windows.Forms.Timer{Interval=1600};
        _watch.Tick+=(_,_)=>
        {
            // In _isPptShow mode the source counts as visible only if the detector finds a show
            // window on this screen and it is the same handle; otherwise a zero handle always
            // counts as visible, and a real one must exist, be visible and not be minimized.
            bool sourceVisible=_isPptShow
                ? PowerPointSlideShowDetector.TryGetSlideShowWindow(out var current,_screen)&&current==_source
                : _source==IntPtr.Zero||(IsWindow(_source)&&IsWindowVisible(_source)&&!IsIconic(_source));
            // Any visible tick resets the miss count, so only three misses in a row hide the form.
            if(!sourceVisible){if(++_missingSourceChecks>=3)Hide();return;}
            _missingSourceChecks=0;
        };
        // Registration needs the form's handle and runs when the form is first shown;
        // RegisterPreview also returns early if already registered.
        Shown+=(_,_)=>{RegisterPreview();_watch.Start();};
        Resize+=(_,_)=>{_right.Width=(int)Math.Round(ClientSize.Width*0.40);PlacePreview();PlaceResultBar();};
        // Alt+F4 or the close box becomes Hide; closes for other reasons, such as application
        // exit, go ahead and reach OnFormClosed.
        FormClosing+=(_,e)=>{if(e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();}};
        KeyDown+=(_,e)=>{
            // Escape is ignored while saving; the arrow keys are forwarded to _arrow only in
            // _isPptShow mode (false for Left, true for Right).
            if(e.KeyCode==Keys.Escape){if(!_saving)Hide();e.Handled=true;return;}
            if(_isPptShow&&e.KeyCode==Keys.Left){_arrow(false);e.Handled=true;return;}
            if(_isPptShow&&e.KeyCode==Keys.Right){_arrow(true);e.Handled=true;}
        };
        MouseClick+=(sender,e)=>{
            // A left click counts only inside the preview area, left of the right panel and
            // outside a visible result bar, and only when the preview registered and no save is
            // running.
            if(e.Button==MouseButtons.Left&&_isPptShow&&_previewOK&&!_saving&&e.X>=0&&e.X<_right.Left&&e.Y>=0&&e.Y<ClientSize.Height&&(!_resultBar.Visible||!_resultBar.Bounds.Contains(e.Location)))_arrow(true);
        };
        MouseWheel+=(sender,e)=>{
            // The position is read from the cursor and converted to client coordinates, then
            // tested against the same preview-area bounds as clicks.
            var point=PointToClient(Cursor.Position);
            if(!_isPptShow||!_previewOK||_saving||e.Delta==0||point.X<0||point.X>=_right.Left||point.Y<0||point.Y>=ClientSize.Height)return;
            if(_resultBar.Visible&&_resultBar.Bounds.Contains(point))return;
            // Marking the event handled stops default wheel handling; a negative delta (wheel
            // toward the user) calls _arrow(true).
            if(e is HandledMouseEventArgs handled)handled.Handled=true;
            _arrow(e.Delta<0);
        };
        // Hiding stops the watch timer; showing again resets the miss count, restarts the timer
        // and re-fits the preview and result bar.
        VisibleChanged+=(_,_)=>{if(!Visible){_watch.Stop();return;}_missingSourceChecks=0;_watch.Start();PlacePreview();PlaceResultBar();};
        PlaceResultBar();
    }
    /// <summary>
    /// Unregisters the thumbnail so the compositor stops drawing the source into a form that is
    /// gone.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e){_watch.Stop();_watch.Dispose();if(_thumbnail!=IntPtr.Zero){DwmUnregisterThumbnail(_thumbnail);_thumbnail=IntPtr.Zero;}base.OnFormClosed(e);}
    /// <summary>
    /// Places the result bar just above the top edge of the fitted preview image, but never higher
    /// than 10 px from the top. Example: client 1920x1080, source 1920x1080: leftWidth=1152,
    /// scale=min(0.6,1)=0.6, slideHeight=648, slideTop=216, barTop=max(10,216-78)=138, width=1132.
    /// </summary>
    private void PlaceResultBar()
    {
        if(_resultBar is null)return;
        int leftWidth=(int)Math.Round(ClientSize.Width*0.60);
        int barTop=10;
        if(_previewOK&&_thumbnail!=IntPtr.Zero)
        {
            // A 16:9 fallback is used when the size query fails or returns a non-positive size.
            int sourceWidth=16,sourceHeight=9;
            if(DwmQueryThumbnailSourceSize(_thumbnail,out var size)==0&&size.X>0&&size.Y>0)
            {sourceWidth=size.X;sourceHeight=size.Y;}
            double scale=Math.Min(leftWidth/(double)sourceWidth,ClientSize.Height/(double)sourceHeight);
            int slideHeight=Math.Max(1,(int)Math.Round(sourceHeight*scale));
            int slideTop=(ClientSize.Height-slideHeight)/2;
            barTop=Math.Max(10,slideTop-_resultBar.Height);
        }
        _resultBar.SetBounds(10,barTop,Math.Max(300,leftWidth-20),_resultBar.Height);
        _resultBar.BringToFront();
    }
    /// <summary>
    /// Builds a new list of new row objects, so the frozen round does not share row instances or
    /// the list with the live snapshot.
    /// </summary>
    private static List<BrileliaScanRow> CloneRows(IEnumerable<BrileliaScanRow> rows)=>rows.Select(x=>new BrileliaScanRow(x.Id,x.Name,x.Answer,x.Dropped)).ToList();
    /// <summary>
    /// Only the first choice in a round freezes a copy, creates a round record id and asks to
    /// freeze the round; later choices just re-score the same frozen copy. Example: 10 valid
    /// answers of which 7 are B, so choosing B shows 7/10 = 70%.
    /// </summary>
    private void ChooseCorrect(string letter)
    {
        if(_saving||_currentRoster is null||!"ABCD".Contains(letter,StringComparison.Ordinal)||letter.Length!=1)return;
        if(!HasScanAnswers)return;
        if(_answerRoster is null)
        {
            _answerRoster=new BrileliaScanSnapshot(_currentRoster.Mon,CloneRows(_currentRoster.Rows),false);
            _roundRecordId=Guid.NewGuid().ToString("N");
            // The task is discarded without waiting; SafeFreezeAsync swallows any exception, so a
            // failed freeze does not stop the choice.
            _ = SafeFreezeAsync(true);
        }
        _selectedCorrect=letter;
        int correctCount=_answerRoster.Rows.Count(x=>!x.Dropped&&x.Answer==letter);
        // The denominator counts only non-dropped rows with a valid A–D answer; blank or other
        // answers are left out of both counts.
        int total=_answerRoster.Rows.Count(x=>!x.Dropped&&x.Answer.Length==1&&"ABCD".Contains(x.Answer,StringComparison.Ordinal));
        // Rounding is away from zero, so 1/8 = 12.5 shows 13% rather than the banker's 12%; 2/3
        // shows 67%.
        int rate=total>0?(int)Math.Round(100.0*correctCount/total,MidpointRounding.AwayFromZero):0;
        _resultCorrect.Text="Đáp án đúng: "+letter;
        _resultRate.Text=$"Tỷ lệ đúng: {correctCount}/{total} = {rate}%";
        _resultBar.Visible=true;
        PlaceResultBar();
        foreach(var button in _answerButtons)button.BackColor=button.Text==letter?Color.FromArgb(17,148,102):Color.FromArgb(77,65,226);
        RenderRoster(_answerRoster);
        RemoteViewChanged?.Invoke();
    }
    /// <summary>
    /// Every exception from the freeze callback is swallowed.
    /// </summary>
    private async Task SafeFreezeAsync(bool frozen){try{await _freezeRound(frozen);}catch{}}
    private void SetButtonsEnabled(bool enabled)
    {
        _saveButton.Enabled=enabled;_cancelButton.Enabled=enabled;
        // The answer buttons are re-enabled only if live answers exist or a round is already
        // frozen.
        foreach(var button in _answerButtons)button.Enabled=enabled&&(HasScanAnswers||_answerRoster!=null);
    }
    private void ReturnToSlide()
    {
        // The form hides before the callback runs, and a throwing callback is ignored so the
        // notification below still fires.
        Hide();
        try{_returnToSlide();}catch{}
        RemoteViewChanged?.Invoke();
    }
    /// <summary>
    /// _saving blocks UpdateRoster, ChooseCorrect, Cancel, Escape and slide navigation until the
    /// finally block clears it.
    /// </summary>
    private async Task SaveAnswerAsync()
    {
        if(_saving||_answerRoster is null||string.IsNullOrEmpty(_selectedCorrect))return;
        _saving=true;SetButtonsEnabled(false);_saveButton.Text="Đang lưu";
        RemoteViewChanged?.Invoke();
        try
        {
            // The answer map is keyed by row Id with ordinal comparison; if Ids repeat, the later
            // row wins.
            var answers=new Dictionary<string,string>(StringComparer.Ordinal);
            foreach(var row in _answerRoster.Rows)
                if(!row.Dropped&&row.Answer.Length==1&&"ABCD".Contains(row.Answer,StringComparison.Ordinal))answers[row.Id]=row.Answer;
            var request=new BrileliaScanSaveRequest(_answerRoster.Mon,_selectedCorrect,answers,_roundRecordId);
            var result=await _save(request);
            // A failed save returns through the finally block and leaves the round frozen, so the
            // user can choose, save again or cancel.
            if(!result.Ok){MessageBox.Show(result.Summary,"BRILELIA · Chưa lưu được kết quả",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
            try
            {
                // If the reset callback throws, ResetAfterResultAsync clears nothing, so the
                // frozen roster and its record id stay in place.
                await ResetAfterResultAsync();
                _count.Text=result.Summary;ReturnToSlide();
            }
            catch(Exception cleanupEx)
            {
                _count.Text="Đã lưu trên máy chủ · Chưa làm mới lượt quét";
                MessageBox.Show("Kết quả đã lưu trên BRILELIA, nhưng chưa làm mới được danh sách: "+cleanupEx.Message+". Không bấm Lưu lại; hãy kết thúc và mở lại trình chiếu.","BRILELIA · Đã lưu",MessageBoxButtons.OK,MessageBoxIcon.Information);
                ReturnToSlide();
            }
        }
        catch(Exception ex){MessageBox.Show("Lưu kết quả thất bại: "+ex.Message,"BRILELIA",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
        finally{_saving=false;_saveButton.Text="Lưu";SetButtonsEnabled(true);RemoteViewChanged?.Invoke();}
    }
    /// <summary>
    /// Cancel uses the same _saving guard; if the reset fails, the round stays frozen and the form
    /// stays visible.
    /// </summary>
    private async Task CancelAnswerAsync()
    {
        if(_saving)return;
        _saving=true;SetButtonsEnabled(false);
        RemoteViewChanged?.Invoke();
        try{await ResetAfterResultAsync();ReturnToSlide();}
        catch(Exception ex){MessageBox.Show("Không hủy được lượt quét: "+ex.Message,"BRILELIA",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
        finally{_saving=false;SetButtonsEnabled(true);RemoteViewChanged?.Invoke();}
    }
    /// <summary>
    /// The reset callback is awaited first, so local state is cleared only after it succeeds.
    /// </summary>
    private async Task ResetAfterResultAsync()
    {
        await _resetRound();
        _selectedCorrect="";_answerRoster=null;_roundRecordId="";
        _resultBar.Visible=false;
        foreach(var button in _answerButtons)button.BackColor=Color.FromArgb(77,65,226);
        if(_currentRoster is not null)
        {
            // The live roster is blanked locally (same ids, names and dropped flags, empty
            // answers), and the answer buttons are disabled because no answers remain.
            var blank=_currentRoster=new BrileliaScanSnapshot(_currentRoster.Mon,_currentRoster.Rows.Select(x=>new BrileliaScanRow(x.Id,x.Name,"",x.Dropped)).ToList(),false);
            _fingerprint="";_count.Text=$"Đã quét 0/{blank.Rows.Count(x=>!x.Dropped)} học sinh";
            RenderRoster(blank);
            foreach(var button in _answerButtons)button.Enabled=false;
        }
    }
    /// <summary>
    /// If registration fails, the notice stays visible and _previewOK stays false, which also turns
    /// off click and wheel navigation; the roster side keeps working.
    /// </summary>
    private void RegisterPreview()
    {
        if(_thumbnail!=IntPtr.Zero)return;
        int hr=DwmRegisterThumbnail(Handle,_source,out _thumbnail);
        _previewOK=hr==0&&_thumbnail!=IntPtr.Zero;
        _notice.Visible=!_previewOK;
        if(!_previewOK)_notice.Text="Không hiển thị được cửa sổ đang mở trên máy này.\nDanh sách quét thẻ bên phải vẫn hoạt động bình thường.";
        PlacePreview();
    }
    /// <summary>
    /// Fits the source aspect ratio centered in the left 60%. Example: client 1920x1080, source
    /// 1280x1024: scale=min(1152/1280=0.9, 1080/1024≈1.05)=0.9, size 1152x922 (921.6 rounded), left
    /// 0, top (1080-922)/2=79.
    /// </summary>
    private void PlacePreview()
    {
        int leftWidth=(int)Math.Round(ClientSize.Width*0.60);
        // The notice is sized to the preview area even when hidden, so it already fits if
        // registration later fails.
        _notice.SetBounds(0,0,Math.Max(10,leftWidth),ClientSize.Height);
        if(!_previewOK||_thumbnail==IntPtr.Zero)return;
        int sourceWidth=16,sourceHeight=9;
        if(DwmQueryThumbnailSourceSize(_thumbnail,out var size)==0&&size.X>0&&size.Y>0){sourceWidth=size.X;sourceHeight=size.Y;}
        double scale=Math.Min(leftWidth/(double)sourceWidth,ClientSize.Height/(double)sourceHeight);
        int width=Math.Max(1,(int)Math.Round(sourceWidth*scale));
        int height=Math.Max(1,(int)Math.Round(sourceHeight*scale));
        int left=(leftWidth-width)/2;
        int top=(ClientSize.Height-height)/2;
        var props=new ThumbnailProperties{dwFlags=DWM_TNP_RECTDEST|DWM_TNP_VISIBLE|DWM_TNP_OPACITY,
            rcDestination=new RectangleNative(left,top,left+width,top+height),opacity=255,fVisible=true,fSourceClientAreaOnly=false};
        DwmUpdateThumbnailProperties(_thumbnail,ref props);
    }
    /// <summary>
    /// Snapshots are ignored while saving or while a round is frozen, which keeps the scored copy
    /// and the screen stable.
    /// </summary>
    public void UpdateRoster(BrileliaScanSnapshot snapshot)
    {
        if(IsDisposed)return;
        if(_saving||_answerRoster!=null)return;
        _currentRoster=snapshot;
        _title.Text="BRILELIA · "+snapshot.Mon;
        // scanned counts any non-blank answer, even one outside A–D, while the answer buttons
        // depend only on A–D answers.
        int scanned=snapshot.Rows.Count(x=>!x.Dropped&&!string.IsNullOrWhiteSpace(x.Answer));int roster=snapshot.Rows.Count(x=>!x.Dropped);
        _count.Text=$"Đã quét {scanned}/{roster} học sinh";
        // The first button stands for all four, because they are always enabled or disabled
        // together here.
        bool wasEnabled=_answerButtons[0].Enabled;
        foreach(var button in _answerButtons)button.Enabled=HasScanAnswers;
        if(wasEnabled!=HasScanAnswers)RemoteViewChanged?.Invoke();
        var fingerprint=snapshot.Mon+"|"+string.Join("|",snapshot.Rows.Select(x=>$"{x.Id}~{x.Name}~{x.Answer}~{x.Dropped}"));
        // A redraw happens only when some Id, Name, Answer or Dropped value or Mon has changed.
        if(_fingerprint==fingerprint)return;
        _fingerprint=fingerprint;
        RenderRoster(snapshot);
    }
    /// <summary>
    /// The grid is rebuilt only when Mon, the Id order or the row count changes; otherwise the
    /// existing labels are updated in place.
    /// </summary>
    private void RenderRoster(BrileliaScanSnapshot snapshot)
    {
        var shape=snapshot.Mon+"|"+string.Join("|",snapshot.Rows.Select(x=>x.Id));
        if(shape!=_rosterShape||_rowLabels.Count!=snapshot.Rows.Count)RebuildRosterGrid(snapshot,shape);
        for(int i=0;i<snapshot.Rows.Count;i++)
        {
            var row=snapshot.Rows[i];var label=_rowLabels[i];
            // The answer letter is shown only after a correct answer is chosen.
            string text=row.Id+" "+row.Name+(_selectedCorrect.Length==1&&!string.IsNullOrEmpty(row.Answer)?"  "+row.Answer:"");
            // Dropped rows are gray and unanswered rows white; before a choice every answered row
            // is green, and after it matching rows are green and the rest red.
            Color color=row.Dropped?Color.FromArgb(229,231,235):row.Answer.Length==0?Color.White:
                _selectedCorrect.Length==0?Color.FromArgb(134,239,172):row.Answer==_selectedCorrect?Color.FromArgb(134,239,172):Color.FromArgb(254,202,202);
            if(label.Text!=text)label.Text=text;if(label.BackColor!=color)label.BackColor=color;
            var expectedStyle=row.Answer.Length>0?FontStyle.Bold:FontStyle.Regular;
            // The replaced font is disposed because each label owns a font created only for it.
            if(label.Font.Style!=expectedStyle){var old=label.Font;label.Font=new Font("Segoe UI",old.Size,expectedStyle);old.Dispose();}
        }
        // The fingerprint is refreshed here so that UpdateRoster compares against what was
        // actually drawn, frozen or live.
        _fingerprint=snapshot.Mon+"|"+string.Join("|",snapshot.Rows.Select(x=>$"{x.Id}~{x.Name}~{x.Answer}~{x.Dropped}"));
    }
    /// <summary>
    /// Cells fill column by column: up to 60 rows use 3 columns, more use 4. Example: 61 rows give
    /// perCol=ceil(61/4)=16, so row 17 goes to column 1, row 1. An empty roster still gets one grid
    /// row.
    /// </summary>
    private void RebuildRosterGrid(BrileliaScanSnapshot snapshot,string shape)
    {
        _table.SuspendLayout();
        try
        {
            // Each old label and its own font are disposed so rebuilds do not leak GDI handles.
            var old=_table.Controls.Cast<Control>().ToArray();_table.Controls.Clear();foreach(var x in old){var font=x.Font;x.Dispose();font.Dispose();}_rowLabels.Clear();
            _table.ColumnStyles.Clear();_table.RowStyles.Clear();
            int columns=snapshot.Rows.Count<=60?3:4;int perCol=Math.Max(1,(int)Math.Ceiling(snapshot.Rows.Count/(double)columns));
            _table.ColumnCount=columns;_table.RowCount=perCol;
            for(int c=0;c<columns;c++)_table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/columns));
            for(int r=0;r<perCol;r++)_table.RowStyles.Add(new RowStyle(SizeType.Percent,100f/perCol));
            float fontSize=RosterFontSize(snapshot,columns,perCol);
            for(int i=0;i<snapshot.Rows.Count;i++)
            {
                int c=i/perCol,r=i%perCol;
                var label=new Label{Text="",AutoEllipsis=true,Dock=DockStyle.Fill,Margin=Padding.Empty,Padding=new Padding(3,0,1,0),TextAlign=ContentAlignment.MiddleLeft,
                    Font=new Font("Segoe UI",fontSize,FontStyle.Regular),BackColor=Color.White,ForeColor=Color.FromArgb(15,23,42)};
                _rowLabels.Add(label);_table.Controls.Add(label,c,r);
            }
            _rosterShape=shape;
        }finally{_table.ResumeLayout(true);}
    }
    /// <summary>
    /// Starts from a preferred size based on rows per column, capped by cell height converted from
    /// pixels to points (×72/96), then steps down by 0.5 pt until every row fits; 8.5 pt is the
    /// floor. Example: a 900 px high table with 16 rows per column gives cellHeight 54 and a cap of
    /// 36, so the search starts at the preferred 13.
    /// </summary>
    private float RosterFontSize(BrileliaScanSnapshot snapshot,int columns,int perCol)
    {
        // Minimum sizes stand in when the table has not been laid out yet and reports a tiny or
        // zero size.
        int tableWidth=Math.Max(240,_table.ClientSize.Width),tableHeight=Math.Max(320,_table.ClientSize.Height);
        int cellWidth=Math.Max(52,tableWidth/columns-9),cellHeight=Math.Max(15,tableHeight/perCol-2);
        float preferred=perCol<=13?15.5f:perCol<=20?13f:11f;
        for(float size=Math.Min(preferred,Math.Max(8.5f,(cellHeight-6)*72f/96f));size>=8.5f;size-=0.5f)
        {
            using var font=new Font("Segoe UI",size,FontStyle.Bold);
            bool fits=true;
            foreach(var row in snapshot.Rows)
            {
                // The sample is measured in bold and ends with two spaces and a letter, matching
                // the widest text a label can show after a correct choice.
                var sample=row.Id+" "+row.Name+"  D";
                var measured=TextRenderer.MeasureText(sample,font,Size.Empty,TextFormatFlags.NoPadding|TextFormatFlags.SingleLine);
                if(measured.Width>cellWidth||measured.Height>cellHeight){fits=false;break;}
            }
            if(fits)return size;
        }
        return 8.5f;
    }
}
