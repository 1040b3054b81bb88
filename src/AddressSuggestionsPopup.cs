/*
 * Shows a dropdown of site suggestions under an address text box and navigates to the one the user
 * picks. Typing, pasting, Backspace, Delete and Ctrl+X/Y/Z set a short-lived editing flag, so only
 * text changes made by the user refresh the list, and any other text change closes it. Refresh
 * asks the supplied lookup for matches, rebuilds the items and opens the popup. Escape, clicks
 * outside the address box's parent, focus leaving that parent, window deactivation and Dispose
 * close it, and the expanded callback is told on each open and close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace BrowserSeguro;

internal sealed class AddressSuggestionsPopup:IDisposable
{
 /// <summary>
 /// The list cannot take focus, so keyboard focus stays in the address box and KeyDown moves the
 /// selection instead.
 /// </summary>
 readonly Window owner;readonly TextBox address;readonly Func<string,SiteSuggestion[]> find;readonly Action<string> navigate;readonly ListBox list=new(){BorderThickness=new(0),Background=Brushes.Transparent,Focusable=false,HorizontalContentAlignment=HorizontalAlignment.Stretch};readonly Popup popup;readonly Action<bool> expanded;
 /// <summary>
 /// editing is true only between a user edit and the next Background-priority dispatcher pass;
 /// disposed blocks Refresh and the deferred focus check.
 /// </summary>
 bool editing,disposed;
 internal bool IsOpen=>popup.IsOpen;
 /// <summary>
 /// Every handler attached here is detached in Dispose, so the two lists must match. StaysOpen is
 /// true, so the popup closes only through the handlers below.
 /// </summary>
 internal AddressSuggestionsPopup(Window owner,TextBox address,Func<string,SiteSuggestion[]> find,Action<string> navigate,Action<bool>? expanded=null){this.owner=owner;this.address=address;this.find=find;this.navigate=navigate;this.expanded=expanded??(_=>{});var border=new Border{Background=ManagedSettingsView.Brush("#141E30"),BorderBrush=ManagedSettingsView.Brush("#33445E"),BorderThickness=new(1),CornerRadius=new(12),Padding=new(5),Child=list};border.Resources.Add(typeof(ScrollBar),owner.Resources["DarkScrollBarStyle"]);ScrollViewer.SetHorizontalScrollBarVisibility(list,ScrollBarVisibility.Disabled);ScrollViewer.SetVerticalScrollBarVisibility(list,ScrollBarVisibility.Auto);popup=new(){PlacementTarget=address,Placement=PlacementMode.Bottom,VerticalOffset=5,AllowsTransparency=true,StaysOpen=true,Focusable=false,Child=border};popup.Opened+=(_,_)=>this.expanded(true);popup.Closed+=(_,_)=>this.expanded(false);address.TextChanged+=TextChanged;address.PreviewTextInput+=TextInput;address.PreviewKeyDown+=KeyDown;address.LostKeyboardFocus+=LostFocus;address.GotKeyboardFocus+=Focused;address.PreviewMouseLeftButtonDown+=BeginClick;address.PreviewMouseLeftButtonUp+=Clicked;DataObject.AddPastingHandler(address,Pasting);owner.Deactivated+=Deactivated;owner.SizeChanged+=Resized;owner.PreviewMouseDown+=OutsideClick;owner.LostKeyboardFocus+=LostFocus;}
 /// <summary>
 /// The reset runs at Background priority, after the TextChanged raised by the same edit; if the
 /// edit changes no text, the flag still clears, so a later change made from code closes the list.
 /// </summary>
 void Arm(){editing=true;address.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,()=>editing=false);}
 void TextInput(object sender,TextCompositionEventArgs args)=>Arm();
 void Pasting(object sender,DataObjectPastingEventArgs args)=>Arm();
 /// <summary>
 /// A change made from code arrives with editing false; a user edit uses up the flag and filters by
 /// the new text.
 /// </summary>
 void TextChanged(object sender,TextChangedEventArgs args)
 {if(!editing){Close();return;}editing=false;Refresh();}
 /// <summary>
 /// Selects the text and queries the lookup with an empty string rather than the box text.
 /// </summary>
 void Focused(object sender,KeyboardFocusChangedEventArgs args)
 {address.SelectAll();Refresh(true);}
 /// <summary>
 /// The press is swallowed when the box is unfocused or the popup is closed, so default caret
 /// placement cannot undo SelectAll; with the popup open and focus present, clicks reach the box
 /// normally.
 /// </summary>
 void BeginClick(object sender,MouseButtonEventArgs args)
 {if(disposed||(popup.IsOpen&&address.IsKeyboardFocused))return;args.Handled=true;address.Focus();address.SelectAll();Refresh(true);}
 void Clicked(object sender,MouseButtonEventArgs args){if(!popup.IsOpen)Refresh(true);}
 /// <summary>
 /// Closes instead when disposed, unfocused or the window is inactive. Each item gets a rounded
 /// Border named Frame whose background changes on selection or hover. The click handler uses
 /// handledEventsToo so a pick still runs if another handler marked the press handled, and the
 /// IsOpen check ignores presses after Close. With no matches one disabled hint item is shown;
 /// index -1 lets the first Down select item 0.
 /// </summary>
 internal void Refresh(bool recent=false)
 {if(disposed||!address.IsKeyboardFocused||!owner.IsActive){Close();return;}var found=find(recent?"":address.Text);list.Items.Clear();foreach(var suggestion in found){var body=new StackPanel();body.Children.Add(new TextBlock{Text=suggestion.Host,Foreground=Brushes.White,FontSize=14,FontWeight=FontWeights.SemiBold,TextTrimming=TextTrimming.CharacterEllipsis});body.Children.Add(new TextBlock{Text=suggestion.Source+" · HTTPS",Foreground=ManagedSettingsView.Brush("#95A7BE"),FontSize=11,Margin=new(0,3,0,0)});var item=new ListBoxItem{Content=body,Tag=suggestion,Focusable=false,Foreground=Brushes.White,Background=Brushes.Transparent,Padding=new(12,8,12,8),HorizontalContentAlignment=HorizontalAlignment.Stretch};var template=new ControlTemplate(typeof(ListBoxItem));var frame=new FrameworkElementFactory(typeof(Border));frame.Name="Frame";frame.SetValue(Border.CornerRadiusProperty,new CornerRadius(8));frame.SetValue(Border.BackgroundProperty,Brushes.Transparent);var content=new FrameworkElementFactory(typeof(ContentPresenter));content.SetValue(FrameworkElement.MarginProperty,new Thickness(12,8,12,8));frame.AppendChild(content);template.VisualTree=frame;foreach(var property in new[]{Selector.IsSelectedProperty,UIElement.IsMouseOverProperty}){var trigger=new Trigger{Property=property,Value=true};trigger.Setters.Add(new Setter(Border.BackgroundProperty,ManagedSettingsView.Brush("#263750"),"Frame"));template.Triggers.Add(trigger);}item.Template=template;System.Windows.Automation.AutomationProperties.SetName(item,suggestion.Host+" · "+suggestion.Source);item.AddHandler(Mouse.PreviewMouseDownEvent,new MouseButtonEventHandler((_,args)=>{if(args.ChangedButton!=MouseButton.Left||!popup.IsOpen)return;args.Handled=true;Pick(suggestion);}),true);list.Items.Add(item);}if(found.Length==0)list.Items.Add(new ListBoxItem{Content=new TextBlock{Text="Digite para buscar sites",Foreground=ManagedSettingsView.Brush("#95A7BE"),Margin=new(12,8,12,8)},Focusable=false,IsEnabled=false});list.SelectedIndex=-1;Fit();popup.IsOpen=true;}
 /// <summary>
 /// Width is at least 160; list height is the space below the box minus 24, clamped to 60–320: a
 /// 700-high window with the box bottom at 100 gives 320, one with the bottom at 650 gives 26,
 /// raised to 60.
 /// </summary>
 void Fit(){popup.Width=Math.Max(160,address.ActualWidth);double top=address.TranslatePoint(new(0,address.ActualHeight),owner).Y;list.MaxHeight=Math.Clamp(owner.ActualHeight-top-24,60,320);}
 /// <summary>
 /// These keys arm editing even while the list is closed, so their text change opens it. Up/Down
 /// are ignored when only the hint is shown, whose Tag is no suggestion; from -1, Up clamps to 0.
 /// </summary>
 void KeyDown(object sender,KeyEventArgs args)
 {if(args.Key is Key.Back or Key.Delete||((Keyboard.Modifiers&ModifierKeys.Control)!=0&&args.Key is Key.X or Key.Y or Key.Z))Arm();if(!popup.IsOpen)return;if(args.Key==Key.Escape){Close();args.Handled=true;return;}if(args.Key is Key.Down or Key.Up){if(list.Items.Count==0||list.Items[0] is not ListBoxItem first||first.Tag is not SiteSuggestion)return;int next=list.SelectedIndex+(args.Key==Key.Down?1:-1);list.SelectedIndex=Math.Clamp(next,0,list.Items.Count-1);list.ScrollIntoView(list.SelectedItem);args.Handled=true;return;}
  // Without a selected suggestion Return just closes the list and stays unhandled, so other Return
  // handling still sees it.
  if(args.Key==Key.Return){if(list.SelectedItem is ListBoxItem selected&&selected.Tag is SiteSuggestion suggestion){Pick(suggestion);args.Handled=true;}else Close();}}
 void Pick(SiteSuggestion suggestion){Close();navigate(suggestion.Url);}
 /// <summary>
 /// expanded(false) is called directly too, so callers hear it even when the popup was already
 /// shut.
 /// </summary>
 internal void Close(){popup.IsOpen=false;expanded(false);list.Items.Clear();}
 /// <summary>
 /// The box's parent and everything inside it count as the frame; a null or non-visual target is
 /// outside.
 /// </summary>
 bool InAddressFrame(object target){return target is Visual visual&&address.Parent is Visual parent&&(ReferenceEquals(parent,visual)||parent.IsAncestorOf(visual));}
 void OutsideClick(object sender,MouseButtonEventArgs args){if(!InAddressFrame(args.OriginalSource))Close();}
 /// <summary>
 /// The check is deferred until focus settles, and closes only if focus ended outside the frame and
 /// the list neither holds focus nor has the mouse over it.
 /// </summary>
 void LostFocus(object sender,KeyboardFocusChangedEventArgs args){if(InAddressFrame(args.NewFocus))return;address.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,()=>{if(!disposed&&!InAddressFrame(Keyboard.FocusedElement)&&!list.IsKeyboardFocusWithin&&!list.IsMouseOver)Close();});}
 void Deactivated(object sender,EventArgs args)=>Close();void Resized(object sender,SizeChangedEventArgs args){if(popup.IsOpen)Fit();}
 /// <summary>
 /// A second call returns at once.
 /// </summary>
 public void Dispose(){if(disposed)return;disposed=true;Close();address.TextChanged-=TextChanged;address.PreviewTextInput-=TextInput;address.PreviewKeyDown-=KeyDown;address.LostKeyboardFocus-=LostFocus;address.GotKeyboardFocus-=Focused;address.PreviewMouseLeftButtonDown-=BeginClick;address.PreviewMouseLeftButtonUp-=Clicked;DataObject.RemovePastingHandler(address,Pasting);owner.Deactivated-=Deactivated;owner.SizeChanged-=Resized;owner.PreviewMouseDown-=OutsideClick;owner.LostKeyboardFocus-=LostFocus;}
}
