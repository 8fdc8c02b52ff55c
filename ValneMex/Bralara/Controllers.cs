/*
 * Keeps WPF controls and stored settings in step. Each controller reads a value through CppLibs or
 * a service, shows it in its control, and writes it back when the user changes it. PropController
 * holds the shared cycle: Init runs Pull, which records the property value as the last synced
 * value and writes it to the control, then Bind attaches control events that call Changed, which
 * pushes the control value to the property when it differs. Subclasses supply the read, write and
 * bind steps for one kind of control and one property encoding. FeatureController instead holds
 * writes until Save and shows a warning element while the control differs from the last synced
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using ValneMex;

namespace Bralara {
  /// <summary>
  /// Controls the synchronization between controls and properties
  /// </summary>
  public abstract class PropController<T> : IUIController {
    /// <summary>
    /// The property we are watching
    /// </summary>
    protected String mProp;
    /// <summary>
    /// The last value synced
    /// </summary>
    protected T mOriginalValue;
    /// <summary>
    /// This is the enabled state seen at the last Pull. Refresh compares against it to notice when
    /// IsEnabled starts returning something else.
    /// </summary>
    protected Boolean mWasEnabled;

    #region Override these to do the actual work
    /// <summary>
    /// Starts watching for control changes
    /// </summary>
    protected abstract void Bind();
    /// <summary>
    /// Returns the value of the controls
    /// </summary>
    protected abstract T ReadCtrl();
    /// <summary>
    /// Sets the control to sync with the given value.
    /// </summary>
    protected abstract void WriteCtrl(T value, Boolean enabled);
    /// <summary>
    /// Returns the value of the property
    /// </summary>
    protected abstract T ReadProp();
    /// <summary>
    /// Sets the property to sync with the given value.
    /// </summary>
    protected abstract void WriteProp(T value);
    #endregion
    #region protected suppporting methods
    /// <summary>
    /// The constructor only stores the property name. Subclasses call Init themselves once their
    /// own fields are set, because Pull and Bind call their overrides.
    /// </summary>
    protected PropController(String prop) : base() {
      mProp = prop;
    }
    /// <summary>
    /// Common part of constructor.  Call after initialization
    /// is complete.
    /// </summary>
    protected virtual void Init() {
      Pull();
      Bind();
    }
    #endregion
    #region IUIControl Implementation
    public Boolean HasChanged() {
      // True when the user has edited the control away from the last value synced with the
      // property.
      return !IsEqual(ReadCtrl(), mOriginalValue);
    }
    public void Reset() {
      // Discards edits by restoring the last synced value and enabled state, without touching the
      // property.
      WriteCtrl(mOriginalValue, mWasEnabled);
    }
    public void Refresh() {
      // Re-reads only when the property or enabled state changed outside this controller, so
      // unsaved control edits survive a refresh as long as the stored value is unchanged.
      if(!IsEqual(ReadProp(), mOriginalValue) || IsEnabled() != mWasEnabled)
        Pull();
    }
    #endregion
    #region Internal methods for sharing between related controllers
    protected virtual void Changed() {
      // Called from control events. In this base form, every real edit is written to the property
      // at once.
      if(HasChanged())
        Push();
    }
    protected virtual void Pull() {
      // mOriginalValue is set before WriteCtrl because writing the control can raise its change
      // event. Changed then compares against the new value and finds nothing to push.
      mOriginalValue = ReadProp();
      mWasEnabled    = IsEnabled();
      WriteCtrl(mOriginalValue, mWasEnabled);
    }
    protected virtual void Push() {
      // The pushed value is recorded first, so HasChanged reports no change afterwards.
      mOriginalValue = ReadCtrl();
      WriteProp(mOriginalValue);
    }
    #endregion
    #region One method for testing equivalence
    protected virtual Boolean IsEqual(T a, T b) {
      // The default needs T to implement IComparable. StringListController overrides this method
      // because arrays do not implement it.
      return ((IComparable)a).CompareTo(b) == 0;
    }
    #endregion
    /// <summary>
    /// Should the control be enabled?
    /// </summary>
    protected virtual Boolean IsEnabled() {
      return true;
    }
  }
  public class AdvancedConfigurationCheckbox : PropController<Boolean> {
    protected CheckBox mCtrl;
    protected String mCheckboxProp   = "AdvancedProtectionEnabled";
    protected String[] mWebRepProps  = new String[] { "LAVA.Cloud.WebConfiguration.Trusted.Enable" };

    #region Constructor
    /// <summary>
    /// Passes an empty name because this controller works with its own property names instead of
    /// mProp.
    /// </summary>
    public AdvancedConfigurationCheckbox(CheckBox ctrl) : base("") {
      mCtrl  = ctrl;
      // Init runs only when this is the runtime type, so a subclass runs it once, from its own
      // constructor, after its fields are set.
      if(GetType() == typeof(AdvancedConfigurationCheckbox))
        Init();
    }
    #endregion

    #region PropController Overrides
    protected override void Bind() {
      mCtrl.Checked   += (o, e) => { Changed(); };
      mCtrl.Unchecked += (o, e) => { Changed(); };
    }

    protected override Boolean ReadCtrl() {
      // An indeterminate (null) check state counts as unchecked.
      if(mCtrl.IsChecked.HasValue)
        return mCtrl.IsChecked.Value;
      else
        return false;
    }

    protected override void WriteCtrl(Boolean value, Boolean enabled) {
    	mCtrl.IsChecked = value;
      mCtrl.IsEnabled = enabled;
    }

    protected override Boolean ReadProp() {
      // Check all "Trusted Websites Only" settings.  Display as checked
      // only if they are ALL false.
      Boolean webRep = Array.TrueForAll(mWebRepProps, (prop) => (!CppLibs.GetPropertyBoolean(prop)));
      Boolean checkbox = CppLibs.GetPropertyBoolean(mCheckboxProp);
      // With the checkbox property true but any mWebRepProps property true, the box reads
      // unchecked. Only a true checkbox property with all of those false reads checked.
      return webRep && checkbox;
    }

    protected override void WriteProp(Boolean value) {
      // Writing keeps the pair consistent: checking sets the checkbox property true and each
      // mWebRepProps property false, and unchecking does the reverse.
      CppLibs.SetProperty(mCheckboxProp, value);
      foreach(var webRep in mWebRepProps)
      	CppLibs.SetProperty(webRep, !value);
    }
    #endregion

  }

  /// <summary>
  /// Controls the synchronization between checkbox and a boolean property
  /// </summary>
  public class CheckBoxController : PropController<Boolean> {
    protected CheckBox mCtrl;

    #region Constructor
    public CheckBoxController(CheckBox ctrl, String prop) : base(prop) {
      mCtrl  = ctrl;
      if(GetType() == typeof(CheckBoxController))
        Init();
    }
    #endregion

    #region PropController Overrides
    protected override void Bind() {
      mCtrl.Checked   += (o, e) => { Changed(); };
      mCtrl.Unchecked += (o, e) => { Changed(); };
    }

    protected override Boolean ReadCtrl() {
      if(mCtrl.IsChecked.HasValue)
        return mCtrl.IsChecked.Value;
      else
        return false;
    }

    protected override void WriteCtrl(Boolean value, Boolean enabled) {
    	mCtrl.IsChecked = value;
      mCtrl.IsEnabled = enabled;
    }

    protected override Boolean ReadProp() {
      // The property is read as a boolean directly, with no mapping.
      return CppLibs.GetPropertyBoolean(mProp);
    }

    protected override void WriteProp(Boolean value) {
      CppLibs.SetProperty(mProp, value);
    }
    #endregion

  }

  /// <summary>
  /// Controls the synchronization between checkbox and the FeatureEnabled property
  /// </summary>
  public class FeatureController : CheckBoxController {
    /// <summary>
    /// When there are unapplied changes, this
    /// grafitti should be made visible
    /// </summary>
    protected FrameworkElement mWarning;

    #region Constructor
    public FeatureController(CheckBox ctrl, FrameworkElement warning, String prop) : base(ctrl, prop) {
      mWarning = warning;
      if(GetType() == typeof(FeatureController))
        Init();
    }
    #endregion
    #region public bindings
    /// <summary>
    /// This is the only way a feature's property gets written, since its Changed no longer pushes.
    /// </summary>
    public void Save() {
      Push();
    }
    #endregion

    #region CheckBoxController Overrides
    protected override void Changed() {
      // Replaces push-on-change: an edit only toggles the warning, which stays visible while the
      // control differs from the last synced value.
      if(mWarning != null)
        mWarning.Visibility = Helpers.BoolToVisiblity(HasChanged());
    }
    protected override void Pull() {
      // After a pull, the control matches the last synced value, so calling Changed hides the
      // warning.
      base.Pull();
      Changed();
    }
    protected override void Push() {
      // A save makes the control and the last synced value equal, so the warning is hidden again.
      base.Push();
      Changed();
    }
    #endregion
  }

  public class IntegerFeatureController : FeatureController {
    protected int mOffValue;
    protected int mOnValue;
    protected int? mOtherOnValue;

    public IntegerFeatureController(CheckBox ctrl, FrameworkElement warning, String prop, int offValue, int onValue, int? otherOnValue) : base(ctrl, warning, prop) {
      mOffValue    = offValue;
      mOnValue     = onValue;
      mOtherOnValue = otherOnValue;
      // If FeatureController ran Init for this type, ReadProp would compare against mOnValue and
      // mOffValue while both were still 0.
      if(GetType() == typeof(IntegerFeatureController))
        Init();
    }

    protected override bool ReadProp() {
      int intValue = CppLibs.GetPropertyInteger(mProp);
      // Comparing with a nullable is false when mOtherOnValue is null, so only mOnValue counts
      // then. Any other stored value, not just mOffValue, shows as unchecked.
      return intValue == mOnValue || intValue == mOtherOnValue;
    }

    protected override void WriteProp(bool value) {
      // Saving while checked writes mOnValue, even if the property held mOtherOnValue.
      CppLibs.SetProperty(mProp, value ? mOnValue : mOffValue);
    }
  }

  public class MimeHandlerController : IntegerFeatureController {
    /// <summary>
    /// For example, a stored 7 shows as checked, while 2 or any other value shows as unchecked.
    /// Saving writes 7 when checked and 2 when not, and there is no second on value.
    /// </summary>
    public MimeHandlerController(CheckBox ctrl, FrameworkElement warning, String prop) :
      base(ctrl, warning, prop, 2, 7, null) {
      if(GetType() == typeof(MimeHandlerController))
        Init();
    }
  }

  public class IntegerFeaturesController : FeatureController {
    private int PrimaryOffValue;
    private int PrimaryOnValue;
    private int? PrimaryOtherOnValue;
    private int SecondaryOffValue;
    private int SecondaryOnValue;
    private String SecondaryProp;

    public IntegerFeaturesController(
      CheckBox ctrl,
      FrameworkElement warning,
      String primaryProp,
      int primaryOffValue,
      int primaryOnValue,
      int primaryOtherOnValue,
      String secondaryProp,
      int secondaryOffValue,
      int secondaryOnValue) : base(ctrl, warning, primaryProp) {

      PrimaryOffValue = primaryOffValue;
      PrimaryOnValue = primaryOnValue;
      PrimaryOtherOnValue = primaryOtherOnValue;
      SecondaryOffValue = secondaryOffValue;
      SecondaryOnValue = secondaryOnValue;
      SecondaryProp = secondaryProp;
      
      if(GetType() == typeof(IntegerFeaturesController))
        Init();
    }

    protected override bool ReadProp() {
      int intValue = CppLibs.GetPropertyInteger(mProp);
      // Only the primary property decides the check state. The secondary property is written but
      // never read.
      return intValue == PrimaryOnValue || intValue == PrimaryOtherOnValue;
    }

    protected override void WriteProp(bool value) {
      CppLibs.SetProperty(mProp, value ? PrimaryOnValue : PrimaryOffValue);
      // Both properties are written together, each with its own on or off value.
      CppLibs.SetProperty(SecondaryProp, value ? SecondaryOnValue : SecondaryOffValue);
    }
  }

  public class BitfieldFeatureController : FeatureController {
    protected int mBits;

    public BitfieldFeatureController(CheckBox ctrl, FrameworkElement warning, String prop, int bits) : base(ctrl, warning, prop) {
      mBits        = bits;
      if(GetType() == typeof(BitfieldFeatureController))
        Init();
    }

    protected override bool ReadProp() {
      int value = CppLibs.GetPropertyInteger(mProp);
      // Checked only when every bit of mBits is set: with mBits 6, a stored 7 is checked and a
      // stored 4 is not.
      return (value & mBits) == mBits;
    }

    protected override void WriteProp(bool value) {
      // The current value is re-read so bits outside mBits are kept: with mBits 6, turning off 15
      // gives 9, and turning on 9 gives 15.
      int current = CppLibs.GetPropertyInteger(mProp);
      if(value)
        current |= mBits;
      else
        current &= ~mBits;
      CppLibs.SetProperty(mProp, current);
    }
  }

  public abstract class IntController : PropController<int> {
    protected IntController(String prop) : base(prop) {
    }
    /// <summary>
    /// The property holds the raw control integer, with no mapping.
    /// </summary>
    protected override int ReadProp() {
      return CppLibs.GetPropertyInteger(mProp);
    }
    protected override void WriteProp(int value) {
      CppLibs.SetProperty(mProp, value);
    }
  }

  /// <summary>
  /// Synchronizes between a slider control and an integer property
  /// </summary>
  public class SliderController : IntController {
    protected Slider mCtrl;

    #region Constructor
    public SliderController(Slider ctrl, String prop) : base(prop) {
      mCtrl  = ctrl;
      if(GetType() == typeof(SliderController))
        Init();
    }
    #endregion

    #region PropController Overrides
    protected override void Bind() {
      mCtrl.ValueChanged += (o, e) => { Changed(); };
    }

    protected override Int32 ReadCtrl() {
      // The slider value is cast to Int32, which drops the fraction, so 3.7 becomes 3.
      return (Int32)mCtrl.Value;
    }

    protected override void WriteCtrl(Int32 value, Boolean enabled) {
      mCtrl.Value = value;
      mCtrl.IsEnabled = enabled;
    }
    #endregion

  }

  /// <summary>
  /// Synchronizes between a set of 3 radio buttons and a integer property
  /// </summary>
  public class RadioButtonController : IntController {
    protected RadioButton[] mCtrls;

    #region Constructor
    public RadioButtonController(RadioButton[] ctrls, String prop) : base(prop) {
      mCtrls = ctrls;
      if(GetType() == typeof(RadioButtonController))
        Init();
    }
    #endregion

    #region PropController Overrides
    protected override void Bind() {
      foreach(RadioButton rb in mCtrls)
        rb.Checked += (o, e) => { Changed(); };
    }

    protected override Int32 ReadCtrl() {
      // Returns the index of the first checked button, or -1 when none is checked.
      for(int i = 0; i < mCtrls.Length; ++i)
        if(mCtrls[i].IsChecked.HasValue)
          if(mCtrls[i].IsChecked.Value)
            return i;
      return -1;
    }

    protected override void WriteCtrl(Int32 value, Boolean enabled) {
      // A value outside the button range leaves the check states as they are, and only the enabled
      // state changes.
      if(value >= 0 && value < mCtrls.Length)
        mCtrls[value].IsChecked = true;
      for(int i = 0; i < mCtrls.Length; ++i)
        mCtrls[i].IsEnabled = enabled;
    }
    #endregion

  }

  /// <summary>
  /// Synchronizes between a combobox control and an integer property
  /// </summary>
  public class ComboBoxController : IntController {
    protected ComboBox mCtrl;

    #region Constructor
    public ComboBoxController(ComboBox ctrl, String prop) : base(prop) {
      mCtrl  = ctrl;
      if(GetType() == typeof(ComboBoxController))
        Init();
    }
    #endregion

    #region PropController Overrides
    protected override void Bind() {
      mCtrl.SelectionChanged += (o, e) => { Changed(); };
    }

    protected override Int32 ReadCtrl() {
      // SelectedIndex is -1 when nothing is selected.
      return mCtrl.SelectedIndex;
    }

    protected override void WriteCtrl(Int32 value, Boolean enabled) {
      mCtrl.SelectedIndex = value;
      mCtrl.IsEnabled = enabled;
    }
    #endregion

  }

  public class LogLevelComboBoxController : ComboBoxController {
    protected DeviceServiceSM mService;
    #region Constructor
    public LogLevelComboBoxController(ComboBox ctrl, String prop) : base(ctrl, prop) {
      // The service is created with polling disabled. It is fetched on the first write if it is
      // not ready yet.
      mService = new DeviceServiceSM(DeviceServiceSM.PollThread.Disabled);
      if(GetType() == typeof(LogLevelComboBoxController))
        Init();
    }
    #endregion

    #region PropController Overrides
    protected override int ReadProp() {
      // Maps the raw level to a combo index: 0 or less gives 0, 1 to 2 gives 1, 3 to 4 gives 2,
      // and above 4 gives 3. For example, a stored 4 selects the third item.
      var value = CppLibs.GetPropertyInteger(mProp);
      if(value <= 0)
        return 0;
      if(value <= 2)
        return 1;
      if(value <= 4)
        return 2;
      return 3;
    }

    protected override void WriteProp(int value) {
      if(!mService.IsReady())
        mService.Fetch();
      // Writes go through the service rather than CppLibs. Index 0 sends DEBUG, 1 sends TRACE, 2
      // sends EVENT, and anything else sends WARN.
      mService.BrSetLogLevelConfig(
          value == 0 ? (int)Log.Level.DEBUG :
          value == 1 ? (int)Log.Level.TRACE :
          value == 2 ? (int)Log.Level.EVENT :
          (int)Log.Level.WARN);
    }
    
    protected override bool IsEnabled() {
      // Disabled while the property is configured by policy. Refresh re-pulls when this state
      // changes.
      return !CppLibs.PropertyIsConfiguredByPolicy(mProp);
    }
    #endregion

  }

  public class StringListController : PropController<String[]> {
    protected ListView mCtrl;
    protected RegistryTableValidator mValidator;
    protected Button mAddButton;
    protected Button mEditButton;
    protected Button mRemoveButton;
    protected String mPlaceholder;
    protected String mAddTitle;
    protected String mAddText;
    protected String mEditTitle;
    protected String mEditText;

    #region Constructor
    /// <summary>
    /// buttons must hold Add, Edit and Remove in that order. strings must hold the add title, add
    /// text, edit title, edit text and placeholder. Shorter arrays throw IndexOutOfRangeException.
    /// </summary>
    public StringListController(ListView ctrl, Button[] buttons, String prop, RegistryTableValidator validator, String[] strings)  : base(prop) {
      mCtrl            = ctrl;
      mValidator       = validator;
      mAddButton       = buttons[0];
      mEditButton      = buttons[1];
      mRemoveButton    = buttons[2];
      mAddTitle        = strings[0];
      mAddText         = strings[1];
      mEditTitle       = strings[2];
      mEditText        = strings[3];
      mPlaceholder     = strings[4];
      if(GetType() == typeof(StringListController))
        Init();
    }
    #endregion

    #region PropController Overrides
    protected override Boolean IsEqual(String[] a, String[] b) {
      // Order matters: the same items in a different order count as a change.
      return a.SequenceEqual(b);
    }
    #endregion

    #region PropController implementation
    protected override void Bind() {
      mCtrl.SelectionChanged += SelectionChanged;
      // Called once with null arguments to give the Edit and Remove buttons their enabled state
      // for the current selection.
      SelectionChanged(null, null);
      
      mAddButton.Click       += AddClicked;
      mEditButton.Click      += EditClicked;
      mRemoveButton.Click    += RemoveClicked;
      mCtrl.MouseDoubleClick += DoubleClicked;
    }

    protected override String[] ReadCtrl() {
      var list = new List<String>();
      foreach(var item in mCtrl.Items)
        list.Add((String)item);
      return list.ToArray();
    }

    protected override void WriteCtrl(String[] value, Boolean enabled) {
      // Replaces all the items, which also drops the selection.
      mCtrl.Items.Clear();
      foreach(var item in value)
        mCtrl.Items.Add(item);
      mCtrl.IsEnabled = enabled;
    }

    protected override String[] ReadProp() {
      return CppLibs.GetPropertyStringList(mProp);
    }

    protected override void WriteProp(String[] value) {
      CppLibs.SetProperty(mProp, value);
    }
    #endregion

    #region Events
    protected void SelectionChanged(object sender, SelectionChangedEventArgs e) {
      // Edit needs exactly one selected item, while Remove accepts any number.
      mEditButton.IsEnabled   = mCtrl.SelectedItems.Count == 1;
      mRemoveButton.IsEnabled = mCtrl.SelectedItems.Count > 0;
    }
    protected void RemoveClicked(object sender, RoutedEventArgs e) {
      // Removes SelectedItem until the selection is empty, so every selected item goes. Changed
      // then writes the list at once.
      while(mCtrl.SelectedItems.Count > 0)
        mCtrl.Items.Remove(mCtrl.SelectedItem);
      Changed();
    }
    protected void AddClicked(object sender, RoutedEventArgs e) {
      // Loops until a value validates. A rejected entry reopens the dialog showing what was typed,
      // and Cancel returns with nothing added. Index -1 means no existing item is skipped in the
      // duplicate check.
      String attempt = mPlaceholder;
      String value   = null;
      while(value == null) {
        attempt = PopupDialog(mAddTitle, mAddText, attempt);
        if(attempt == null)
          return;
        value = Validate(attempt, -1);
      }
      mCtrl.Items.Add(value);
      Changed();
    }
    protected void EditClicked(object sender, RoutedEventArgs e) {
      String attempt = (String)mCtrl.SelectedItem;
      String value   = null;
      while(value == null) {
        attempt = PopupDialog(mEditTitle, mEditText, attempt);
        // The selection is checked again after the dialog, since no item may be selected any more.
        if(attempt == null || mCtrl.SelectedIndex == -1)
          return;
        // The item's own index is excluded from the duplicate check, so keeping it unchanged is
        // accepted.
        value = Validate(attempt, mCtrl.SelectedIndex);
      }
      mCtrl.Items[mCtrl.SelectedIndex] = value;
      Changed();
    }
    protected void DoubleClicked(object sender, RoutedEventArgs e) {
      // Double-click edits only with a single selection, matching the Edit button's rule.
      if(mCtrl.SelectedItems.Count == 1)
        EditClicked(sender, e);
    }
    #endregion

    protected String PopupDialog(String title, String text, String initialText) {
      // A null start text shows the placeholder instead.
      if(initialText == null)
        initialText = mPlaceholder;

      var content = new TextBlock() { Text = text,        Margin = new Thickness(8) };
      var input   = new TextBox()   { Text = initialText, Margin = new Thickness(8) };
      // IsDefault makes Enter press OK, and IsCancel on the other button makes Escape close the
      // dialog.
      var ok      = new Button()    {
        IsDefault = true,
        Content = ValneMex.Properties.Resources.OK,
        Padding = new Thickness(24, 2, 24, 2),
        Margin = new Thickness(8, 0, 0, 0)
      };
      var cancel  = new Button() {
        IsCancel = true,
        Content = ValneMex.Properties.Resources.Cancel,
        Padding = new Thickness(24, 2, 24, 2),
        Margin = new Thickness(8, 0, 0, 0)
      };
      var buttons = new StackPanel() {
        Orientation = Orientation.Horizontal,
        Margin = new Thickness(8),
        HorizontalAlignment = HorizontalAlignment.Right
      };
      buttons.Children.Add(ok);
      buttons.Children.Add(cancel);
      var grid = new StackPanel() {
        Orientation = Orientation.Vertical,
        Margin = new Thickness(8)
      };
      grid.Children.Add(content);
      grid.Children.Add(input);
      grid.Children.Add(buttons);

      var window = new Window() {
        Title = title,
        Content = grid,
        SizeToContent  = System.Windows.SizeToContent.WidthAndHeight,
        ResizeMode     = System.Windows.ResizeMode.NoResize,
        MinWidth = 400,
        WindowStartupLocation = WindowStartupLocation.CenterScreen
      };
      window.Loaded += (sender, e) => {
        // Selecting all the text on load means typing replaces it.
        input.SelectAll();
        input.Focus();
      };

      // Only OK sets DialogResult to true. Cancel, Escape and closing the window make ShowDialog
      // return false, so the caller gets null.
      ok.Click     += (sender, e) => { window.DialogResult = true; window.Close(); };
      cancel.Click += (sender, e) => { window.Close(); };

      if(window.ShowDialog() == true)
        return input.Text;
      else
        return null;
      
    }

    /// <summary>
    /// Returns the normalized, possibly corrected value, or null to ask the user again. Without a
    /// validator, the text is accepted as typed.
    /// </summary>
    protected virtual String Validate(String value, int index) {
      if(mValidator == null)
        return value;
      
      // typcal normalization
      value = mValidator.Normalize(value);

      // This check tests format only, with an empty list, index -1 and no warning. If it fails,
      // the Defaultize form is used only when that form passes; otherwise the original value goes
      // on to fail below with a warning.
      if(!mValidator.Validate(value, new String[] { }, -1, false)) {
        var recorrected = mValidator.Defaultize(value);
        if(mValidator.Validate(recorrected, new String[] { }, -1, false))
          value = recorrected;
      }

      // The final check runs against the current items with warnings shown, skipping the item at
      // index.
      if(!mValidator.Validate(value, ReadCtrl(), index, true))
        return null;

      return value;
  	}
  }
}
