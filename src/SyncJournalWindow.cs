/*
 * Builds a journal window entirely in code and turns the trader's input into calls on callbacks
 * passed to the constructor: notes, screenshot requests, tags, stop-loss and take-profit prices,
 * order evidence and trade choices for pending items. The host pushes data in through Render,
 * which rebuilds the fill, order and pending lists only when their content changed, and keeps the
 * user's selections where it can. UpdateControls is the single place that decides which buttons
 * are enabled and what the status texts say, and nearly every event ends by calling it. The
 * rendering flag stops selection handlers from running while code changes selections. The invoking
 * flag disables input while a callback runs. Each submitted* key stops the same input from being
 * sent twice.
 */
using System;
using System.Linq;

namespace ObriZa.ApiSync
{
  /// <summary>
  /// Every public method returns at once after the window has closed, so late host calls never
  /// touch controls or callbacks.
  /// </summary>
  public sealed class SyncJournalWindow : System.Windows.Window
  {
    /// <summary>
    /// Row shown in fillBox. Id is the native fill id and is what fillBox.SelectedValue yields.
    /// Symbol is compared with OrderItem.Symbol to decide whether an order may be attached.
    /// </summary>
    public sealed class FillItem
    {
      public string Id { get; set; }
      public string Symbol { get; set; }
      public string Label { get; set; }
      /// <summary>
      /// Kept for the target line built in UpdateControls. Sorting happens on the source fills
      /// before these rows are made.
      /// </summary>
      public DateTime ExecutedAtUtc { get; set; }
    }
    /// <summary>
    /// Row shown in orderBox. Id is the journal entry id handed to attachOrder, and Symbol must
    /// equal the selected fill's Symbol.
    /// </summary>
    public sealed class OrderItem { public string Id { get; set; } public string Symbol { get; set; } public string Label { get; set; } }
    /// <summary>
    /// Choices holds the distinct, non-blank trade references offered in tradeBox once this pending
    /// item is selected.
    /// </summary>
    public sealed class PendingItem { public string Id { get; set; } public string Label { get; set; } public string[] Choices { get; set; } }
    readonly System.Windows.Controls.ComboBox fillBox, pendingBox, tradeBox;
    readonly System.Windows.Controls.ListBox orderBox;
    readonly System.Windows.Controls.TextBox titleBox, noteBox, stopLossBox, takeProfitBox, tagsBox;
    readonly System.Windows.Controls.Button noteButton, screenshotButton, attachButton, targetsButton, linkButton, tagsButton;
    readonly System.Windows.Controls.TextBlock statusText, actionText, targetText, priceText, tagsText, automaticTargetsText;
    readonly System.Windows.Controls.Expander manualTargetsExpander;
    readonly System.Windows.Controls.TabControl sections;
    readonly System.Windows.Controls.StackPanel pendingPanel, manualPanel;
    readonly System.Windows.Controls.CheckBox manualTargetBox;
    /// <summary>
    /// Host callbacks. Any of them may be null, which keeps the matching button disabled. All are
    /// set to null when the window closes.
    /// </summary>
    Action<string,string,string> saveNote;
    Action<string> screenshot;
    Action<string,string> attachOrder;
    Action<string,decimal?,decimal?> saveTargets;
    Action<string,string> selectTrade;
    Action<string,string[]> saveTags;
    /// <summary>
    /// active comes from the host through Render. closed is set once, on Closed. rendering mutes
    /// selection handlers during code-driven changes. invoking disables input while a callback
    /// runs.
    /// </summary>
    bool active,closed,rendering,invoking;
    /// <summary>
    /// Each holds the key of the last input whose callback returned without throwing. A button
    /// stays disabled while the current key equals it, and edits clear it back to null.
    /// </summary>
    string submittedNote,submittedOrder,submittedTargets,submittedSelection,submittedTags;
    /// <summary>
    /// The shorter constructors pass null for the callbacks they omit, so those features stay
    /// disabled.
    /// </summary>
    public SyncJournalWindow(Action<string,string,string> saveNote,Action<string> screenshot,Action<string,string> attachOrder)
      : this(saveNote,screenshot,attachOrder,null) { }
    public SyncJournalWindow(Action<string,string,string> saveNote,Action<string> screenshot,Action<string,string> attachOrder,Action<string,decimal?,decimal?> saveTargets)
      : this(saveNote,screenshot,attachOrder,saveTargets,null) { }
    public SyncJournalWindow(Action<string,string,string> saveNote,Action<string> screenshot,Action<string,string> attachOrder,Action<string,decimal?,decimal?> saveTargets,Action<string,string> selectTrade)
      : this(saveNote,screenshot,attachOrder,saveTargets,selectTrade,null) { }
    /// <summary>
    /// The callbacks are stored before any control exists, so the first UpdateControls call can
    /// already read them.
    /// </summary>
    public SyncJournalWindow(Action<string,string,string> saveNote,Action<string> screenshot,Action<string,string> attachOrder,Action<string,decimal?,decimal?> saveTargets,Action<string,string> selectTrade,Action<string,string[]> saveTags)
    {
      this.saveNote=saveNote;this.screenshot=screenshot;this.attachOrder=attachOrder;this.saveTargets=saveTargets;this.selectTrade=selectTrade;this.saveTags=saveTags;
      Title="ObriZa Journal - Notes, Screenshots, Tags and Targets";Width=780;Height=700;MinWidth=570;MinHeight=520;WindowStartupLocation=System.Windows.WindowStartupLocation.CenterOwner;Background=System.Windows.Media.Brushes.White;Foreground=System.Windows.Media.Brushes.Black;FontFamily=new System.Windows.Media.FontFamily("Segoe UI");FontSize=13;
      var panel=new System.Windows.Controls.StackPanel{Margin=new System.Windows.Thickness(18),Background=System.Windows.Media.Brushes.White};
      // The ScrollViewer lets the tall stack of sections scroll once the window shrinks toward
      // MinHeight.
      Content=new System.Windows.Controls.ScrollViewer{Content=panel,Background=System.Windows.Media.Brushes.White,VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto};
      AddText(panel,"Your latest trade",true);
      // The starting text only shows until UpdateControls first rewrites it from the selected
      // fill.
      targetText=AddText(panel,"No trade available yet. Waiting for a captured fill from your synced account.",false);targetText.FontWeight=System.Windows.FontWeights.SemiBold;
      AddText(panel,"Notes, screenshots, tags and targets attach to your latest captured trade automatically. Times are UTC.",false);
      manualTargetBox=new System.Windows.Controls.CheckBox{Content="Choose older trade",Margin=new System.Windows.Thickness(0,7,0,5)};StyleControl(manualTargetBox);panel.Children.Add(manualTargetBox);
      manualPanel=new System.Windows.Controls.StackPanel{Visibility=System.Windows.Visibility.Collapsed,Background=System.Windows.Media.Brushes.White};panel.Children.Add(manualPanel);
      AddText(manualPanel,"Choose a captured fill for an older trade. Uncheck above to follow the latest trade again.",false);
      // Selection is set explicitly in Render rather than following the collection view's current
      // item. SelectedValue is the fill id string.
      fillBox=new System.Windows.Controls.ComboBox{DisplayMemberPath="Label",SelectedValuePath="Id",IsSynchronizedWithCurrentItem=false,Margin=new System.Windows.Thickness(0,5,0,5),MaxDropDownHeight=260};StyleControl(fillBox);manualPanel.Children.Add(fillBox);
      // Each tab's Tag carries a key, which ShowSection uses to switch tabs from outside.
      sections=new System.Windows.Controls.TabControl{Margin=new System.Windows.Thickness(0,10,0,8)};StyleControl(sections);panel.Children.Add(sections);
      var notesPanel=AddSection("Notes","notes");
      AddText(notesPanel,"Write a trade note",true);
      AddText(notesPanel,"Title (optional)",false);titleBox=new System.Windows.Controls.TextBox{MaxLength=250,Margin=new System.Windows.Thickness(0,3,0,7)};StyleControl(titleBox);notesPanel.Children.Add(titleBox);
      AddText(notesPanel,"Note",false);noteBox=new System.Windows.Controls.TextBox{MaxLength=20000,AcceptsReturn=true,AcceptsTab=true,TextWrapping=System.Windows.TextWrapping.Wrap,Height=160,VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto,Margin=new System.Windows.Thickness(0,3,0,7)};StyleControl(noteBox);notesPanel.Children.Add(noteBox);
      noteButton=NewButton("Send note to ObriZa");notesPanel.Children.Add(noteButton);
      AddText(notesPanel,"Notes are saved to the delivery queue first, then attach to the trade shown above after fill sync completes. Your draft is kept here.",false);
      var screenshotsPanel=AddSection("Screenshots","screenshot");
      AddText(screenshotsPanel,"Capture the chart and send it to ObriZa",true);screenshotButton=NewButton("Camera: capture and send screenshot");screenshotsPanel.Children.Add(screenshotButton);
      AddText(screenshotsPanel,"The current chart tab must be visible. A manual screenshot attaches this chart to the trade shown above, even if its instrument differs. Successful captures are stored locally until delivery succeeds.",false);
      AddText(screenshotsPanel,"To capture automatically, enable automatic screenshots in ObriZa Sync setup. You can still use the camera button at any time while sync is running.",false);
      var tagsPanel=AddSection("Tags","tags");
      AddText(tagsPanel,"Add tags to your trade",true);
      AddText(tagsPanel,"Separate tags with commas or new lines. These are added to the trade shown above; existing tags are kept.",false);
      tagsBox=new System.Windows.Controls.TextBox{MaxLength=2500,AcceptsReturn=true,TextWrapping=System.Windows.TextWrapping.Wrap,Height=105,VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto,Margin=new System.Windows.Thickness(0,3,0,7)};StyleControl(tagsBox);tagsPanel.Children.Add(tagsBox);
      tagsText=AddText(tagsPanel,"Add up to 20 tags, with at most 100 characters each.",false);
      tagsButton=NewButton("Add tags to ObriZa");tagsPanel.Children.Add(tagsButton);
      var targetsPanel=AddSection("Stop-loss / Take-profit","targets");
      AddText(targetsPanel,"Record your NinjaTrader stop-loss and take-profit",true);
      automaticTargetsText=AddText(targetsPanel,"Automatic capture: checking indicator settings...",false);automaticTargetsText.FontWeight=System.Windows.FontWeights.SemiBold;
      AddText(targetsPanel,"Automatic capture records an active linked stop-loss and take-profit pair for the synced account's trade. Updates are queued when the prices change. Both orders must cover the current position; multiple brackets or unmatched orders need manual entry.",false);
      AddText(targetsPanel,"SL = stop-loss price; TP = take-profit price. These are recorded in ObriZa for your trade review and R statistics. This indicator does not place or modify NinjaTrader orders.",false);
      var manualPanelTargets=new System.Windows.Controls.StackPanel{Background=System.Windows.Media.Brushes.White};
      manualTargetsExpander=new System.Windows.Controls.Expander{Header="Enter prices manually (optional)",Content=manualPanelTargets,IsExpanded=false,Margin=new System.Windows.Thickness(0,10,0,4)};StyleControl(manualTargetsExpander);targetsPanel.Children.Add(manualTargetsExpander);
      AddText(manualPanelTargets,"Use this when there is no matching bracket, or to record planned prices for the trade shown above.",false);
      AddText(manualPanelTargets,"Both journal targets are replaced when you save. A blank field clears that target.",false).FontWeight=System.Windows.FontWeights.SemiBold;
      AddText(manualPanelTargets,"Stop-loss price (blank clears)",false);stopLossBox=new System.Windows.Controls.TextBox{MaxLength=40,Margin=new System.Windows.Thickness(0,3,0,7)};StyleControl(stopLossBox);manualPanelTargets.Children.Add(stopLossBox);
      AddText(manualPanelTargets,"Take-profit price (blank clears)",false);takeProfitBox=new System.Windows.Controls.TextBox{MaxLength=40,Margin=new System.Windows.Thickness(0,3,0,7)};StyleControl(takeProfitBox);manualPanelTargets.Children.Add(takeProfitBox);
      priceText=AddText(manualPanelTargets,"Enter at least one positive price.",false);
      targetsButton=NewButton("Save stop-loss and take-profit");manualPanelTargets.Children.Add(targetsButton);
      AddText(manualPanelTargets,"Prices attach to the trade shown above after fill sync and journal delivery succeed. Automatic bracket updates can replace manually entered prices while automatic capture is on.",false);
      var ordersPanel=AddSection("Order history","orders");
      AddText(ordersPanel,"Recorded order evidence",true);
      AddText(ordersPanel,"Last 100 observations. Select an observation from the same instrument to add its captured order details as a trade note.",false);
      orderBox=new System.Windows.Controls.ListBox{DisplayMemberPath="Label",SelectedValuePath="Id",IsSynchronizedWithCurrentItem=false,Height=130,Margin=new System.Windows.Thickness(0,5,0,5)};StyleControl(orderBox);ordersPanel.Children.Add(orderBox);
      attachButton=NewButton("Send selected order as trade note");ordersPanel.Children.Add(attachButton);
      // Stays collapsed until Render receives at least one pending item.
      pendingPanel=new System.Windows.Controls.StackPanel{Visibility=System.Windows.Visibility.Collapsed};panel.Children.Add(pendingPanel);
      AddText(pendingPanel,"Choose a trade for pending delivery",true);AddText(pendingPanel,"An execution can belong to more than one trade when a position reverses. Select the pending item, then choose the exact ObriZa trade to receive it.",false);
      pendingBox=new System.Windows.Controls.ComboBox{DisplayMemberPath="Label",SelectedValuePath="Id",IsSynchronizedWithCurrentItem=false,Margin=new System.Windows.Thickness(0,4,0,5)};StyleControl(pendingBox);pendingPanel.Children.Add(pendingBox);
      // No DisplayMemberPath is set because the items are plain trade reference strings.
      AddText(pendingPanel,"ObriZa trade reference",false);tradeBox=new System.Windows.Controls.ComboBox{IsSynchronizedWithCurrentItem=false,Margin=new System.Windows.Thickness(0,4,0,5)};StyleControl(tradeBox);pendingPanel.Children.Add(tradeBox);
      linkButton=NewButton("Use this trade and resume delivery");pendingPanel.Children.Add(linkButton);
      // Shows the outcome of the last button action. The status line below it shows host-supplied
      // sync status.
      actionText=AddText(panel,"");actionText.FontWeight=System.Windows.FontWeights.SemiBold;
      statusText=AddText(panel,"Journal waiting for sync setup.",false);
      // A user change of target fill clears the fill-bound submitted keys, so the same draft can
      // be sent for the new trade. Render's own reselection skips this because of the rendering
      // guard.
      fillBox.SelectionChanged+=(sender,args)=>{ if(!rendering){ResetSubmitted();UpdateControls();} };
      // Checking and unchecking both go through ChangeTargetMode. Unchecking snaps back to the
      // newest fill.
      manualTargetBox.Checked+=(sender,args)=>{ChangeTargetMode();};manualTargetBox.Unchecked+=(sender,args)=>{ChangeTargetMode();};
      orderBox.SelectionChanged+=(sender,args)=>{ if(!rendering){submittedOrder=null;UpdateControls();} };
      // Any text edit clears the submitted key. Even retyping the exact text sent before
      // re-enables the button, because null never equals a key.
      titleBox.TextChanged+=(sender,args)=>{submittedNote=null;UpdateControls();};
      noteBox.TextChanged+=(sender,args)=>{submittedNote=null;UpdateControls();};
      stopLossBox.TextChanged+=(sender,args)=>{submittedTargets=null;UpdateControls();};
      takeProfitBox.TextChanged+=(sender,args)=>{submittedTargets=null;UpdateControls();};
      tagsBox.TextChanged+=(sender,args)=>{submittedTags=null;UpdateControls();};
      noteButton.Click+=(sender,args)=>QueueNote();
      screenshotButton.Click+=(sender,args)=>SaveScreenshot();
      attachButton.Click+=(sender,args)=>QueueOrder();
      targetsButton.Click+=(sender,args)=>QueueTargets();
      tagsButton.Click+=(sender,args)=>QueueTags();
      // A new pending item reloads tradeBox with that item's choices and no preselected trade, so
      // the user must pick one again.
      pendingBox.SelectionChanged+=(sender,args)=>{ if(!rendering){RefreshTradeChoices(null);submittedSelection=null;UpdateControls();} };
      tradeBox.SelectionChanged+=(sender,args)=>{ if(!rendering){submittedSelection=null;UpdateControls();} };
      linkButton.Click+=(sender,args)=>ChooseTrade();
      // Dropping the callbacks keeps the host from being called after close. The final
      // UpdateControls then disables every action because closed is true.
      Closed+=(sender,args)=>{closed=true;active=false;this.saveNote=null;this.screenshot=null;this.attachOrder=null;this.saveTargets=null;this.selectTrade=null;this.saveTags=null;UpdateControls();};
      // active is still false here, so every action button starts disabled until the first Render.
      UpdateControls();
    }
    /// <summary>
    /// Passing null for pending gives an empty pending list, which hides the pending panel.
    /// </summary>
    public void Render(SyncFill[] fills,SyncJournalEntry[] entries,string status,bool active) { Render(fills,entries,status,active,null); }
    public void Render(SyncFill[] fills,SyncJournalEntry[] entries,string status,bool active,SyncJournalPending[] pending)
    {
      if(closed)return;
      // Selections are captured before any ItemsSource is replaced, because replacing the source
      // clears the current selection.
      var selectedFill=fillBox.SelectedValue as string;var selectedOrder=orderBox.SelectedValue as string;var selectedPending=pendingBox.SelectedValue as string;var existingTrade=tradeBox.SelectedItem as string;
      rendering=true;try{
      // Fills without an id are dropped, and the rest are sorted newest first. Equal times fall
      // back to FillIdComparer, descending, so fills "9" and "10" at the same second list "10"
      // first. Quantity 2.50 prints as "2.5", and text fields pass through Plain.
      var fillItems=(fills??new SyncFill[0]).Where(f=>f!=null&&!string.IsNullOrEmpty(f.NativeFillId)).OrderByDescending(f=>f.ExecutedAtUtc).ThenByDescending(f=>f.NativeFillId,FillIdComparer.Instance).Select(f=>new FillItem{Id=f.NativeFillId,Symbol=f.Symbol,ExecutedAtUtc=f.ExecutedAtUtc,Label=Plain(f.Symbol)+" | "+f.ExecutedAtUtc.ToString("yyyy-MM-dd HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture)+" UTC | "+Plain(f.Side)+" "+f.Quantity.ToString("0.########",System.Globalization.CultureInfo.InvariantCulture)+" | fill "+Plain(f.NativeFillId)}).ToArray();
      // Only entries of kind "order" are listed, at most 100 of them. CapturedAtUtc is compared as
      // an ordinal string, so the order follows time only if the text uses a fixed-width sortable
      // format. Ties are broken by Id, ascending.
      var orderItems=(entries??new SyncJournalEntry[0]).Where(e=>e!=null&&e.Kind=="order").OrderByDescending(e=>e.CapturedAtUtc,StringComparer.Ordinal).ThenBy(e=>e.Id,StringComparer.Ordinal).Take(100).Select(e=>new OrderItem{Id=e.Id,Symbol=e.Symbol,Label=Plain(e.Symbol)+" | "+Plain(e.CapturedAtUtc)+" | "+Plain(e.Title)}).ToArray();
      var previousFills=fillBox.ItemsSource as FillItem[];
      // The source is replaced only when the Id, Symbol and Label sequence changed, so an
      // unchanged list keeps its open dropdown and selection. In manual mode the earlier fill
      // stays selected if it is still listed, otherwise nothing is selected. In latest mode the
      // first row, which is the newest fill, is always selected, even when the list is unchanged.
      if(previousFills==null||!Enumerable.SequenceEqual(previousFills.Select(f=>f.Id+"\0"+f.Symbol+"\0"+f.Label),fillItems.Select(f=>f.Id+"\0"+f.Symbol+"\0"+f.Label)))
      {fillBox.ItemsSource=fillItems;fillBox.SelectedValue=manualTargetBox.IsChecked==true?(fillItems.Any(f=>f.Id==selectedFill)?selectedFill:null):(fillItems.Length==0?null:fillItems[0].Id);}
      else if(manualTargetBox.IsChecked!=true){fillBox.SelectedValue=fillItems.Length==0?null:fillItems[0].Id;}
      var previousOrders=orderBox.ItemsSource as OrderItem[];
      // The order selection is kept only if that entry id is still among the 100 rows shown.
      if(previousOrders==null||!Enumerable.SequenceEqual(previousOrders.Select(o=>o.Id+"\0"+o.Symbol+"\0"+o.Label),orderItems.Select(o=>o.Id+"\0"+o.Symbol+"\0"+o.Label)))
      {orderBox.ItemsSource=orderItems;orderBox.SelectedValue=orderItems.Any(o=>o.Id==selectedOrder)?selectedOrder:null;}
      // Items without an EntryId are skipped. Blank choices are dropped and duplicates removed by
      // ordinal comparison.
      var pendingItems=(pending??new SyncJournalPending[0]).Where(p=>p!=null&&!string.IsNullOrEmpty(p.EntryId)).Select(p=>new PendingItem{Id=p.EntryId,Label=Plain(p.Kind)+": "+Plain(p.Description),Choices=(p.Choices??new string[0]).Where(c=>!string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.Ordinal).ToArray()}).ToArray();
      var previousPending=pendingBox.ItemsSource as PendingItem[];
      // PendingKey also covers Choices, so a changed choice list alone rebuilds the list. The
      // previously chosen trade comes back only if the reselected item still offers it.
      if(previousPending==null||!Enumerable.SequenceEqual(previousPending.Select(PendingKey),pendingItems.Select(PendingKey)))
      {pendingBox.ItemsSource=pendingItems;pendingBox.SelectedValue=pendingItems.Any(p=>p.Id==selectedPending)?selectedPending:null;RefreshTradeChoices(existingTrade);}
      pendingPanel.Visibility=pendingItems.Length==0?System.Windows.Visibility.Collapsed:System.Windows.Visibility.Visible;
      // The status text is stripped of control characters other than line breaks and tabs.
      this.active=active;statusText.Text=Plain(status);
      }finally{rendering=false;}UpdateControls();
    }
    /// <summary>
    /// Switching to manual first means the requested fill stays selected instead of being replaced
    /// by the newest. An id that is not listed leaves nothing selected, and the target line then
    /// reports that the older trade is unavailable.
    /// </summary>
    public void SelectExecution(string nativeFillId)
    {
      if(closed)return;
      manualTargetBox.IsChecked=true;
      fillBox.SelectedValue=nativeFillId;
      UpdateControls();
    }
    /// <summary>
    /// Only changes the automatic-capture description. No button state depends on it.
    /// </summary>
    public void RenderAutomaticTargets(bool enabled)
    {
      if(closed)return;
      automaticTargetsText.Text=enabled?"Automatic capture: ON. Matching bracket prices are saved locally for delivery to ObriZa.":"Automatic capture: OFF. Enable 'Automatically record linked stop-loss / take-profit' in TV > Setup.";
    }
    /// <summary>
    /// Returns early while Render runs, so only user or SelectExecution changes of the checkbox
    /// act. When unchecked, index 0 is picked because the list is sorted newest first. The change
    /// is made under the rendering guard so the fill handler does not reset twice, and the reset
    /// happens once below.
    /// </summary>
    void ChangeTargetMode()
    {
      if(closed||rendering)return;
      rendering=true;
      try
      {
        if(manualTargetBox.IsChecked!=true) fillBox.SelectedIndex=fillBox.Items.Count==0?-1:0;
      }
      finally{rendering=false;}
      ResetSubmitted();UpdateControls();
    }
    /// <summary>
    /// submittedSelection is left alone because a pending item's trade choice does not depend on
    /// the target fill.
    /// </summary>
    void ResetSubmitted(){submittedNote=null;submittedOrder=null;submittedTargets=null;submittedTags=null;}
    /// <summary>
    /// Matches tab keys such as "notes" or "targets" without regard to case. An unknown key leaves
    /// the current tab selected.
    /// </summary>
    public void ShowSection(string section)
    {
      if(closed)return;
      foreach(System.Windows.Controls.TabItem item in sections.Items)
        if(string.Equals(item.Tag as string,section,StringComparison.OrdinalIgnoreCase)){sections.SelectedItem=item;return;}
    }
    System.Windows.Controls.StackPanel AddSection(string heading,string key)
    {
      var panel=new System.Windows.Controls.StackPanel{Margin=new System.Windows.Thickness(12,0,12,12),Background=System.Windows.Media.Brushes.White};
      var item=new System.Windows.Controls.TabItem{Header=heading,Tag=key,Content=panel,Padding=new System.Windows.Thickness(9,6,9,6)};
      StyleControl(item);sections.Items.Add(item);return panel;
    }
    /// <summary>
    /// Fields are joined with a NUL separator so they cannot run together. Id "a" with Label "b"
    /// gives a different key than Id "ab" with an empty Label.
    /// </summary>
    static string PendingKey(PendingItem item){return item.Id+"\0"+item.Label+"\0"+string.Join("\0",item.Choices);}
    /// <summary>
    /// When no pending item is selected, the trade list becomes empty. A given trade is kept only
    /// if it is one of the current choices, compared ordinally.
    /// </summary>
    void RefreshTradeChoices(string selected)
    {
      var pending=pendingBox.SelectedItem as PendingItem;var choices=pending==null?new string[0]:pending.Choices;
      tradeBox.ItemsSource=choices;tradeBox.SelectedItem=choices.Contains(selected,StringComparer.Ordinal)?selected:null;
    }
    /// <summary>
    /// The fill id is part of each key, so identical input aimed at a different trade counts as new
    /// and re-enables the button.
    /// </summary>
    string NoteKey(){return (fillBox.SelectedValue as string)+"\0"+titleBox.Text+"\0"+noteBox.Text;}
    string OrderKey(){return (fillBox.SelectedValue as string)+"\0"+(orderBox.SelectedValue as string);}
    string TargetsKey(){return (fillBox.SelectedValue as string)+"\0"+stopLossBox.Text+"\0"+takeProfitBox.Text;}
    string SelectionKey(){return (pendingBox.SelectedValue as string)+"\0"+(tradeBox.SelectedItem as string);}
    string TagsKey(){return (fillBox.SelectedValue as string)+"\0"+tagsBox.Text;}
    /// <summary>
    /// Returns null while following the latest trade, and the selected fill id only in manual mode,
    /// even though a fill is shown in both modes.
    /// </summary>
    string ActionFillId(){return manualTargetBox.IsChecked==true?fillBox.SelectedValue as string:null;}
    /// <summary>
    /// Splits on commas and line breaks, trims, drops empties and removes duplicates
    /// case-sensitively. "scalp, ES\nscalp" gives ["scalp","ES"], while "ES" and "es" are both
    /// kept. error starts as the hint text, so a valid list still shows the hint.
    /// </summary>
    bool ParseTags(out string[] tags,out string error)
    {
      tags=tagsBox.Text.Split(new[]{',','\r','\n'},StringSplitOptions.RemoveEmptyEntries)
        .Select(t=>t.Trim()).Where(t=>t.Length>0).Distinct(StringComparer.Ordinal).ToArray();
      error="Add up to 20 tags, with at most 100 characters each.";
      // The limit of 20 counts tags after duplicates are removed.
      if(tags.Length>20){error="Use at most 20 different tags at a time.";return false;}
      if(tags.Any(t=>t.Length>100)){error="Each tag must contain at most 100 characters.";return false;}
      if(tags.Any(t=>t.Any(c=>char.IsControl(c)||"<>&\"'`".IndexOf(c)>=0))){error="Tags cannot contain angle brackets, ampersands, quotes, backticks or control characters.";return false;}
      // An empty or blank box fails with the hint as its message, which keeps the tags button
      // disabled.
      return tags.Length>0;
    }
    /// <summary>
    /// Blank input succeeds with null, which means clear that target. Otherwise the text is tried
    /// in the current culture, then invariant. Only a sign and a decimal point are allowed, so
    /// "4,512.25" fails in both. Zero and negative values fail even though a sign is accepted. In a
    /// comma-decimal culture, "4512,25" parses as 4512.25.
    /// </summary>
    static bool ParsePrice(string text,out decimal? value)
    {
      value=null;
      if(string.IsNullOrWhiteSpace(text))return true;decimal parsed;
      if((!decimal.TryParse(text.Trim(),System.Globalization.NumberStyles.AllowLeadingSign|System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.CurrentCulture,out parsed)&&!decimal.TryParse(text.Trim(),System.Globalization.NumberStyles.AllowLeadingSign|System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out parsed))||parsed<=0)return false;
      value=parsed;return true;
    }
    /// <summary>
    /// Recomputes all enabled states and status texts from the current fields and flags. It is safe
    /// to call any number of times.
    /// </summary>
    void UpdateControls()
    {
      var fill=fillBox.SelectedItem as FillItem;var order=orderBox.SelectedItem as OrderItem;
      // Every fill-bound action needs an open window, an active sync, no callback in progress and
      // a selected fill.
      bool journalReady=!closed&&active&&!invoking&&fill!=null;
      manualPanel.Visibility=manualTargetBox.IsChecked==true?System.Windows.Visibility.Visible:System.Windows.Visibility.Collapsed;
      // The fill chooser can only be changed in manual mode. In latest mode Render controls it.
      manualTargetBox.IsEnabled=!closed&&!invoking;fillBox.IsEnabled=!closed&&!invoking&&manualTargetBox.IsChecked==true;
      // Symbols must match exactly and case-sensitively before order evidence may be attached.
      bool selectedSymbolsMatch=fill!=null&&order!=null&&string.Equals(fill.Symbol,order.Symbol,StringComparison.Ordinal);
      // Only the note body is required, and the title may stay empty.
      noteButton.IsEnabled=journalReady&&saveNote!=null&&!string.IsNullOrWhiteSpace(noteBox.Text)&&submittedNote!=NoteKey();
      screenshotButton.IsEnabled=journalReady&&screenshot!=null;
      attachButton.IsEnabled=journalReady&&attachOrder!=null&&selectedSymbolsMatch&&submittedOrder!=OrderKey();
      decimal? stopLoss,takeProfit;bool stopParsed=ParsePrice(stopLossBox.Text,out stopLoss),takeParsed=ParsePrice(takeProfitBox.Text,out takeProfit);
      // At least one price must be present. Clearing both targets at once is therefore not
      // possible from here.
      bool targetsReady=stopParsed&&takeParsed&&(stopLoss.HasValue||takeProfit.HasValue);
      targetsButton.IsEnabled=journalReady&&saveTargets!=null&&targetsReady&&submittedTargets!=TargetsKey();
      string[] tags;string tagError;bool tagsReady=ParseTags(out tags,out tagError);tagsText.Text=tagError;
      tagsButton.IsEnabled=journalReady&&saveTags!=null&&tagsReady&&submittedTags!=TagsKey();
      // The format hint appears when either field fails to parse, which also covers zero or
      // negative prices.
      priceText.Text=(!stopParsed||!takeParsed)?"Use positive prices without thousands separators.":"Enter at least one positive price. Both targets are replaced; a blank field clears that target.";
      var pending=pendingBox.SelectedItem as PendingItem;var selectedTrade=tradeBox.SelectedItem as string;
      // Pending controls do not need a selected fill, only an active, open window with a
      // selectTrade callback.
      pendingBox.IsEnabled=tradeBox.IsEnabled=!closed&&active&&!invoking&&selectTrade!=null;
      // The selected trade must be one of the pending item's choices, and that pending item and
      // trade pair must not be the one already submitted.
      linkButton.IsEnabled=!closed&&active&&!invoking&&selectTrade!=null&&pending!=null&&pending.Choices.Contains(selectedTrade,StringComparer.Ordinal)&&submittedSelection!=SelectionKey();
      // There are three cases. With no fill, it says the trade is unavailable only when manual
      // mode has fills to choose from. With a fill, it names the mode, the symbol and the UTC
      // time, and warns when the selected order's instrument differs.
      targetText.Text=fill==null?((manualTargetBox.IsChecked==true&&fillBox.Items.Count>0)?"This older trade is unavailable. Choose another trade below, or uncheck Choose older trade to follow the latest.":"No trade available yet. Waiting for a captured fill from your synced account."):((manualTargetBox.IsChecked==true?"Attaching to chosen trade: ":"Attaching to latest trade: ")+Plain(fill.Symbol)+" / "+fill.ExecutedAtUtc.ToString("yyyy-MM-dd HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture)+" UTC"+(order!=null&&!selectedSymbolsMatch?". The selected order belongs to a different instrument.":""));
    }
    /// <summary>
    /// All action handlers follow this pattern. Re-check the enabled state, capture the inputs and
    /// key, set invoking while the callback runs, store the key only on success, and turn any
    /// exception into a message so a retry stays possible.
    /// </summary>
    void QueueNote()
    {
      if(!noteButton.IsEnabled)return;
      var fillId=ActionFillId();var title=titleBox.Text;var body=noteBox.Text;var key=NoteKey();
      invoking=true;UpdateControls();
      try{saveNote(fillId,title,body);submittedNote=key;actionText.Text="Note queued locally. Delivery status appears below. Your draft is preserved.";}
      catch{actionText.Text="The note could not be queued. Your draft is preserved; check sync status and retry.";}
      finally{invoking=false;UpdateControls();}
    }
    /// <summary>
    /// No submitted key is kept here, so the screenshot button can be pressed again right after a
    /// request.
    /// </summary>
    void SaveScreenshot()
    {
      if(!screenshotButton.IsEnabled)return;
      var fillId=ActionFillId();
      invoking=true;UpdateControls();
      try{screenshot(fillId);actionText.Text="Screenshot capture and delivery requested. Check capture and upload status below.";}
      catch{actionText.Text="Screenshot capture could not start. Check that the source chart tab is visible.";}
      finally{invoking=false;UpdateControls();}
    }
    /// <summary>
    /// Prices are parsed again because the callback needs the values, not just the enabled state.
    /// </summary>
    void QueueTargets()
    {
      if(!targetsButton.IsEnabled)return;
      decimal? stopLoss,takeProfit;
      if(!ParsePrice(stopLossBox.Text,out stopLoss)||!ParsePrice(takeProfitBox.Text,out takeProfit))return;
      var fillId=ActionFillId();var key=TargetsKey();
      invoking=true;UpdateControls();
      try{saveTargets(fillId,stopLoss,takeProfit);submittedTargets=key;actionText.Text="SL / TP queued for this execution's ObriZa trade. Your prices are preserved.";}
      catch{actionText.Text="SL / TP could not be queued. Your prices are preserved; check sync status and retry.";}
      finally{invoking=false;UpdateControls();}
    }
    /// <summary>
    /// Both values are non-null here, because the link button is only enabled with a pending item
    /// and one of its choices selected.
    /// </summary>
    void ChooseTrade()
    {
      if(!linkButton.IsEnabled)return;
      var entryId=(string)pendingBox.SelectedValue;var trade=(string)tradeBox.SelectedItem;var key=SelectionKey();
      invoking=true;UpdateControls();
      try{selectTrade(entryId,trade);submittedSelection=key;actionText.Text="Trade selected. Delivery will retry for this exact ObriZa trade.";}
      catch{actionText.Text="The trade selection could not be saved. Check sync status and retry.";}
      finally{invoking=false;UpdateControls();}
    }
    /// <summary>
    /// The parsed and de-duplicated list is sent, not the raw box text.
    /// </summary>
    void QueueTags()
    {
      if(!tagsButton.IsEnabled)return;
      string[] tags;string tagError;if(!ParseTags(out tags,out tagError))return;
      var fillId=ActionFillId();var key=TagsKey();
      invoking=true;UpdateControls();
      try{saveTags(fillId,tags);submittedTags=key;actionText.Text="Tags queued. Existing tags are kept, and your draft is preserved.";}
      catch{actionText.Text="Tags could not be queued. Your draft is preserved; check sync status and retry.";}
      finally{invoking=false;UpdateControls();}
    }
    /// <summary>
    /// The argument order here is entry id first, then fill id, unlike the other callbacks, which
    /// take the fill id first.
    /// </summary>
    void QueueOrder()
    {
      if(!attachButton.IsEnabled)return;
      var fillId=ActionFillId();var entryId=(string)orderBox.SelectedValue;var key=OrderKey();
      invoking=true;UpdateControls();
      try{attachOrder(entryId,fillId);submittedOrder=key;actionText.Text="Order evidence queued as a note for the selected execution's trade.";}
      catch{actionText.Text="Order evidence could not be queued. Check sync status and retry.";}
      finally{invoking=false;UpdateControls();}
    }
    /// <summary>
    /// Headings get a larger font and more top margin, which is what separates the sections
    /// visually.
    /// </summary>
    static System.Windows.Controls.TextBlock AddText(System.Windows.Controls.Panel panel,string text,bool heading=false)
    {
      var block=new System.Windows.Controls.TextBlock{Text=text,TextWrapping=System.Windows.TextWrapping.Wrap,Margin=new System.Windows.Thickness(0,heading?14:3,0,5),FontSize=heading?16:13,Foreground=System.Windows.Media.Brushes.Black,Background=System.Windows.Media.Brushes.Transparent,FontWeight=heading?System.Windows.FontWeights.SemiBold:System.Windows.FontWeights.Normal};
      panel.Children.Add(block);return block;
    }
    /// <summary>
    /// Background is set after StyleControl, which would otherwise leave buttons white.
    /// </summary>
    static System.Windows.Controls.Button NewButton(string text)
    {
      var button=new System.Windows.Controls.Button{Content=text,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Padding=new System.Windows.Thickness(12,6,12,6),Margin=new System.Windows.Thickness(0,5,0,6),MinHeight=32};StyleControl(button);button.Background=System.Windows.Media.Brushes.Gainsboro;return button;
    }
    /// <summary>
    /// An empty Style of the control's own type stands in place of any implicit style. The local
    /// brushes that follow then fix the colors.
    /// </summary>
    static void StyleControl(System.Windows.Controls.Control control)
    {
      control.Style=new System.Windows.Style(control.GetType());
      control.Background=System.Windows.Media.Brushes.White;control.Foreground=System.Windows.Media.Brushes.Black;control.BorderBrush=System.Windows.Media.Brushes.Gray;
      var items=control as System.Windows.Controls.ItemsControl;
      if(items is System.Windows.Controls.ComboBox || items is System.Windows.Controls.ListBox)
      {
        // Dropdown and multiline lists must not inherit the viewer's dark theme.
        var itemStyle=new System.Windows.Style(items is System.Windows.Controls.ComboBox?typeof(System.Windows.Controls.ComboBoxItem):typeof(System.Windows.Controls.ListBoxItem));
        itemStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty,System.Windows.Media.Brushes.White));
        itemStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty,System.Windows.Media.Brushes.Black));
        var selected=new System.Windows.Trigger{Property=System.Windows.Controls.Primitives.Selector.IsSelectedProperty,Value=true};
        // Selected rows get a light blue background with black text, so the selection stays
        // visible on the white list.
        selected.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty,new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(219,234,254))));
        selected.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty,System.Windows.Media.Brushes.Black));
        itemStyle.Triggers.Add(selected);items.ItemContainerStyle=itemStyle;
      }
    }
    /// <summary>
    /// Removes control characters but keeps line breaks and tabs, and turns null into an empty
    /// string.
    /// </summary>
    static string Plain(string text) { return new string((text ?? "").Where(c => !char.IsControl(c) || c == '\n' || c == '\r' || c == '\t').ToArray()); }
    /// <summary>
    /// Ids that both parse as long compare by value. A numeric id ranks above a non-numeric one.
    /// Anything else compares ordinally, as do equal values such as "007" and "7". Used in
    /// descending order, this lists "12" before "abc" and "10" before "9".
    /// </summary>
    sealed class FillIdComparer : System.Collections.Generic.IComparer<string>
    {
      public static readonly FillIdComparer Instance=new FillIdComparer();
      public int Compare(string first,string second)
      {
        // Integer style allows surrounding whitespace and a leading sign. A null or out-of-range
        // id counts as non-numeric.
        long firstValue,secondValue; bool firstNumeric=long.TryParse(first,System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out firstValue),secondNumeric=long.TryParse(second,System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out secondValue);
        if(firstNumeric&&secondNumeric) { int compare=firstValue.CompareTo(secondValue);if(compare!=0)return compare; }
        else if(firstNumeric!=secondNumeric) return firstNumeric?1:-1;
        return StringComparer.Ordinal.Compare(first,second);
      }
    }
  }
}
