/*
 * Holds a contour label dialog's settings as bindable properties: major and minor label switches,
 * placement flags, intervals, a text style picked from a supplied list and a text height. The five
 * Is...Enabled flags are computed on each read, so setters whose values feed them raise change
 * notifications for them by name. OK and Cancel invoke RequestClose handlers with true or false.
 */
using System;
using System.Linq;
using System.Windows.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels;

public sealed class ContourLabelsDialogViewModel : ViewModelBase
{
  /// <summary>
  /// With these defaults major labels are on and minor labels off, so only
  /// IsMajorLabelOptionEnabled and IsTextHeightEnabled start out true.
  /// </summary>
  private bool _labelMajorContours = true;
  private bool _labelMajorOutside = true;
  private bool _labelMajorInside;
  private bool _labelMajorBothEnds = true;
  private decimal _majorLabelInterval = 50m;
  private bool _labelMinorContours;
  private bool _labelMinorOutside = true;
  private bool _labelMinorInside;
  private bool _labelMinorBothEnds = true;
  private decimal _minorLabelInterval = 50m;
  private string _selectedTextStyle;
  private decimal _textHeight = 2.5m;
  private readonly ObservableCollection<string> _textStyles;
  private readonly ICommand _okCommand;
  private readonly ICommand _cancelCommand;
  /// <summary>
  /// The commands read this delegate when they execute, so handlers added after construction are
  /// still called, and with no handler nothing happens.
  /// </summary>
  private Action<bool>? _requestClose;

  public ContourLabelsDialogViewModel(IEnumerable<string> textStyles)
  {
    // DefaultIfEmpty turns an empty input into a single STANDARD entry, so the list is never empty
    // and indexing element 0 below cannot fail.
    _textStyles = new ObservableCollection<string>(textStyles.DefaultIfEmpty("STANDARD"));
    _selectedTextStyle = _textStyles.Contains("STANDARD") ? "STANDARD" : _textStyles[0];
    _okCommand = new RelayCommand(_ => _requestClose?.Invoke(true));
    _cancelCommand = new RelayCommand(_ => _requestClose?.Invoke(false));
  }

  public event Action<bool>? RequestClose
  {
    add => _requestClose += value;
    remove => _requestClose -= value;
  }

  public ObservableCollection<string> TextStyles => _textStyles;
  public ICommand OkCommand => _okCommand;
  public ICommand CancelCommand => _cancelCommand;

  public bool LabelMajorContours
  {
    get => _labelMajorContours;
    set
    {
      // Notifications are raised only when SetProperty reports a change.
      if (SetProperty(ref _labelMajorContours, value))
      {
        NotifyConstraintState();
      }
    }
  }

  public bool LabelMajorOutside { get => _labelMajorOutside; set => SetProperty(ref _labelMajorOutside, value); }
  public bool LabelMajorInside
  {
    get => _labelMajorInside;
    set
    {
      // Of the derived flags, only IsMajorIntervalEnabled reads this value.
      if (SetProperty(ref _labelMajorInside, value))
      {
        OnPropertyChanged(nameof(IsMajorIntervalEnabled));
      }
    }
  }
  public bool LabelMajorBothEnds { get => _labelMajorBothEnds; set => SetProperty(ref _labelMajorBothEnds, value); }
  public decimal MajorLabelInterval { get => _majorLabelInterval; set => SetProperty<decimal>(ref _majorLabelInterval, value); }

  public bool LabelMinorContours
  {
    get => _labelMinorContours;
    set
    {
      if (SetProperty(ref _labelMinorContours, value))
      {
        NotifyConstraintState();
      }
    }
  }

  public bool LabelMinorOutside { get => _labelMinorOutside; set => SetProperty(ref _labelMinorOutside, value); }
  public bool LabelMinorInside
  {
    get => _labelMinorInside;
    set
    {
      if (SetProperty(ref _labelMinorInside, value))
      {
        OnPropertyChanged(nameof(IsMinorIntervalEnabled));
      }
    }
  }
  public bool LabelMinorBothEnds { get => _labelMinorBothEnds; set => SetProperty(ref _labelMinorBothEnds, value); }
  public decimal MinorLabelInterval { get => _minorLabelInterval; set => SetProperty<decimal>(ref _minorLabelInterval, value); }

  public string SelectedTextStyle { get => _selectedTextStyle; set => SetProperty(ref _selectedTextStyle, value); }
  public decimal TextHeight { get => _textHeight; set => SetProperty<decimal>(ref _textHeight, value); }

  /// <summary>
  /// For example, with major labels on and inside on, IsMajorIntervalEnabled is true; turning major
  /// labels off makes it false while inside stays set.
  /// </summary>
  public bool IsMajorLabelOptionEnabled => LabelMajorContours;
  public bool IsMajorIntervalEnabled => LabelMajorContours && LabelMajorInside;
  public bool IsMinorLabelOptionEnabled => LabelMinorContours;
  public bool IsMinorIntervalEnabled => LabelMinorContours && LabelMinorInside;
  public bool IsTextHeightEnabled => LabelMajorContours || LabelMinorContours;

  /// <summary>
  /// Raises all five flags, because the major and minor switches both feed IsTextHeightEnabled.
  /// </summary>
  private void NotifyConstraintState()
  {
    OnPropertyChanged(nameof(IsMajorLabelOptionEnabled));
    OnPropertyChanged(nameof(IsMajorIntervalEnabled));
    OnPropertyChanged(nameof(IsMinorLabelOptionEnabled));
    OnPropertyChanged(nameof(IsMinorIntervalEnabled));
    OnPropertyChanged(nameof(IsTextHeightEnabled));
  }
}
