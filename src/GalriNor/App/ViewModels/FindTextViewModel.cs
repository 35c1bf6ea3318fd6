/*
 * Backs a find-and-replace panel over a CAD drawing. The search text and options go to the text
 * finder, and its matches fill Results. The selected match is pushed out through the select
 * callback, and it can be zoomed to or replaced. A replace goes through the finder, then the
 * content-changed callback fires and the search is rerun, so Results reflects the edited drawing.
 * Status is written twice: to StatusText for the panel and through the status callback for the
 * host.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using CadImport;
using GalriNor.App.CAD.Services;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels;


public sealed class FindTextViewModel:ViewModelBase
{
    private readonly CadDrawing _drawing;
    private readonly ITextFinder _finder;
    private readonly Action<TextFindResult> _selectResult;
    private readonly Action<TextFindResult> _zoomToResult;
    private readonly Action _contentChanged;
    private readonly Action<string> _status;
    private string _findText=string.Empty;
    private string _replaceText=string.Empty;
    private bool _matchCase;
    private bool _wholeWord;
    private TextFindResult? _selectedResult;
    private string _statusText="查找文本";
    private Action? _requestClose;
    private readonly ICommand _refreshCommand;
    private readonly ICommand _previousCommand;
    private readonly ICommand _nextCommand;
    private readonly ICommand _zoomCommand;
    private readonly ICommand _replaceCommand;
    private readonly ICommand _replaceAllCommand;
    private readonly ICommand _closeCommand;

    /// <summary>
    /// Each command's CanExecute predicate reads live state from Results, SelectedResult or
    /// FindText. The class keeps those answers current by calling RaiseCanExecuteChanged through
    /// NotifyCommands and the On...StateChanged methods after that state changes.
    /// </summary>
    public FindTextViewModel(CadDrawing session,ITextFinder finder,Action<TextFindResult> selectResult,Action<TextFindResult> zoomToResult,Action contentChanged,Action<string> status)
    {
        _drawing=session;
        _finder=finder;
        _selectResult=selectResult;
        _zoomToResult=zoomToResult;
        _contentChanged=contentChanged;
        _status=status;
        _refreshCommand=new RelayCommand(_=>RefreshFind());
        _previousCommand=new RelayCommand(_=>MoveSelection(-1),_=>Results.Count>0);
        _nextCommand=new RelayCommand(_=>MoveSelection(1),_=>Results.Count>0);
        _zoomCommand=new RelayCommand(_=>ZoomToSelected(),_=>SelectedResult!=null);
        _replaceCommand=new RelayCommand(_=>ReplaceSelected(),_=>CanReplace());
        _replaceAllCommand=new RelayCommand(_=>ReplaceAll(),_=>!string.IsNullOrWhiteSpace(FindText));
        _closeCommand=new RelayCommand(_=>_requestClose?.Invoke());
    }

    /// <summary>
    /// The explicit accessors store handlers in _requestClose so CloseCommand can invoke the
    /// combined delegate directly; with no subscribers, closing does nothing.
    /// </summary>
    public event Action? RequestClose
    {
        add=>_requestClose=(Action?)Delegate.Combine(_requestClose,value);
        remove=>_requestClose=(Action?)Delegate.Remove(_requestClose,value);
    }
    public ObservableCollection<TextFindResult> Results { get; }=new();
    public ICommand FindRefreshCommand=>_refreshCommand;
    public ICommand PreviousCommand=>_previousCommand;
    public ICommand NextCommand=>_nextCommand;
    public ICommand ZoomToCommand=>_zoomCommand;
    public ICommand ReplaceCommand=>_replaceCommand;
    public ICommand ReplaceAllCommand=>_replaceAllCommand;
    public ICommand CloseCommand=>_closeCommand;

    public string FindText
    {
        get=>_findText;
        // Null becomes empty. A change only updates the replace commands' availability and does
        // not rerun the search; MatchCase and WholeWord changes likewise leave Results as they are
        // until the next refresh.
        set { if(SetProperty(ref _findText,value??string.Empty)) OnReplaceStateChanged(); }
    }

    public string ReplaceText
    {
        get=>_replaceText;
        set=>SetProperty(ref _replaceText,value??string.Empty);
    }

    public bool MatchCase
    {
        get=>_matchCase;
        set=>SetProperty(ref _matchCase,value);
    }

    public bool WholeWord
    {
        get=>_wholeWord;
        set=>SetProperty(ref _wholeWord,value);
    }

    public TextFindResult? SelectedResult
    {
        get=>_selectedResult;
        set
        {
            // The select callback runs only when the value actually changes, and it receives the
            // new value as is, which is null after a search empties Results.
            if(SetProperty(ref _selectedResult,value))
            {
                _selectResult(value!);
                OnZoomStateChanged();
            }
        }
    }

    public string StatusText { get=>_statusText; private set=>SetProperty(ref _statusText,value); }

    public void RefreshFind()=>Refresh(true);

    public void ReplaceSelected()
    {
        if(string.IsNullOrWhiteSpace(FindText))
        {
            StatusText="请输入查找内容";
            _status("请输入查找内容。");
            return;
        }
        if(SelectedResult==null)
        {
            StatusText="请选择一个匹配结果";
            return;
        }
        if(!CanReplace())
        {
            StatusText="替换结果已过期，请重新查找";
            _status(StatusText);
            return;
        }
        // The position is captured before the drawing changes so Refresh can keep the selection
        // near the same place. For example, replacing index 3 of 4 matches leaves 3 matches, and
        // the clamp picks index 2.
        int selectedIndex=Results.IndexOf(SelectedResult);
        bool replaced=_finder.TryReplace(_drawing,SelectedResult,new TextFindOptions(FindText,MatchCase,WholeWord),ReplaceText);
        if(!replaced)
        {
            StatusText="未找到符合条件的文字";
            _status("未找到符合条件的文字");
            return;
        }
        _status("已替换 1 处文字。");
        _contentChanged();
        // The status callback has already reported the replacement, so the rerun passes false to
        // keep its own count out of the host status.
        Refresh(false,selectedIndex);
    }

    public void ReplaceAll()
    {
        if(string.IsNullOrWhiteSpace(FindText))
        {
            StatusText="请输入查找内容";
            _status("请输入查找内容。");
            return;
        }
        // The value this finder call returns, with ReplaceText passed along, is what gets reported
        // as the number of replacements; zero skips the content-changed callback and the refresh.
        int replaced=_finder.CountMatches(_drawing,new TextFindOptions(FindText,MatchCase,WholeWord),ReplaceText);
        if(replaced==0)
        {
            StatusText="未找到符合条件的文字";
            _status("未找到符合条件的文字");
            return;
        }
        _status($"已替换 {replaced} 处文字。");
        _contentChanged();
        Refresh(false);
    }

    private void Refresh(bool reportStatus,int? preferredIndex=null)
    {
        // Results is emptied first, so an empty or whitespace query ends with an empty list and no
        // selection.
        Results.Clear();
        if(string.IsNullOrWhiteSpace(FindText))
        {
            SelectedResult=null;
            StatusText="请输入查找内容";
            if(reportStatus) _status("请输入查找内容。");
            NotifyCommands();
            return;
        }

        foreach(TextFindResult result in _finder.FindAll(_drawing,new TextFindOptions(FindText,MatchCase,WholeWord)))
            Results.Add(result);

        // With a preferred index, the selection is clamped into the new range; otherwise the first
        // match is selected, or null when there are none.
        if(preferredIndex is int index&&Results.Count>0)
            SelectedResult=Results[Math.Clamp(index,0,Results.Count-1)];
        else
            SelectedResult=Results.FirstOrDefault();

        if(Results.Count==0)
        {
            StatusText="未找到匹配文字";
            if(reportStatus) _status("未找到匹配文字");
        }
        else
        {
            StatusText=$"共找到 {Results.Count} 处文字。";
            if(reportStatus) _status($"共找到 {Results.Count} 处文字。");
        }
        // NotifyCommands comes last so the predicates see the final Results and SelectedResult.
        NotifyCommands();
    }

    public void ZoomToSelected()
    {
        if(SelectedResult==null)
        {
            StatusText="请选择一个匹配结果";
            return;
        }
        _zoomToResult(SelectedResult);
        StatusText="已聚焦到匹配文字";
    }

    private void MoveSelection(int delta)
    {
        if(Results.Count==0)
            return;
        int current=SelectedResult==null?-1:Results.IndexOf(SelectedResult);
        // Wraps around both ends: with 5 results, index 0 and delta -1 gives (0-1+5)%5=4, and
        // index 4 with delta 1 gives 0. No selection, or one not found in Results, starts at 0.
        int next=current<0?0:(current+delta+Results.Count)%Results.Count;
        SelectedResult=Results[next];
    }

    /// <summary>
    /// The notify methods cascade: this one covers Previous and Next, then OnZoomStateChanged
    /// covers Zoom, then OnReplaceStateChanged covers Replace and Replace All. Each caller
    /// therefore refreshes every command that depends on what it changed.
    /// </summary>
    private void NotifyCommands()
    {
        (PreviousCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (NextCommand as RelayCommand)?.RaiseCanExecuteChanged();
        OnZoomStateChanged();
    }

    private void OnZoomStateChanged()
    {
        (ZoomToCommand as RelayCommand)?.RaiseCanExecuteChanged();
        OnReplaceStateChanged();
    }

    private void OnReplaceStateChanged()
    {
        (ReplaceCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ReplaceAllCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Serves both as the Replace command's predicate and as a guard inside ReplaceSelected.
    /// </summary>
    private bool CanReplace() => SelectedResult!=null&&!string.IsNullOrWhiteSpace(FindText);
}
