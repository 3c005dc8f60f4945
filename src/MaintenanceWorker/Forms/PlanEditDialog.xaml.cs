/*
 * Edits a maintenance plan made of a name and an ordered list of actions, kept in an observable
 * collection bound to the grid. Add and edit open an action dialog with plan calls turned off,
 * then append its result or put it in place of the edited row. Rows can be removed, moved with the
 * buttons or reordered by dragging. OK requires a non-empty name and, for a new plan only, one not
 * already in the config's plans; callers read PlanName and Actions once the dialog returns true.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaintenanceWorker.Models;
using MaintenanceWorker.Services;

namespace MaintenanceWorker.Forms;

public partial class PlanEditDialog:ThemedWindow{
    readonly WorkerConfig _cfg;
    readonly ObservableCollection<ActionSpec> Items=new();
    public string PlanName=>NameBox.Text.Trim();
    /// <summary>
    /// Returns a fresh list each time, so a caller changing it does not change the rows shown in
    /// the grid.
    /// </summary>
    public List<ActionSpec> Actions=>new(Items);
    // name==null = novi plan; inače uređivanje
    public PlanEditDialog(WorkerConfig cfg,string? name=null,List<ActionSpec>? actions=null){
        _cfg=cfg; InitializeComponent();
        Title=name==null?"Novi plan":"Uredi plan";
        // Editing locks the name, which is why the duplicate-name check in Ok_Click only runs for
        // new plans.
        NameBox.Text=name??""; NameBox.IsEnabled=name==null;
        Grid.ItemsSource=Items;
        if(actions!=null)foreach(var a in actions)Items.Add(a);
        DataGridDrag.EnableReorder(Grid,Items);
        WindowStateStore.Restore(this);
    }
    void Add_Click(object s,RoutedEventArgs e){
        var d=new ActionEditDialog(_cfg,null,noPlanCall:true){Owner=this};
        if(d.ShowDialog()==true&&d.Result!=null)Items.Add(d.Result);
    }
    void Edit_Click(object s,RoutedEventArgs e)=>EditAction();
    void Grid_DoubleClick(object s,MouseButtonEventArgs e)=>EditAction();
    void EditAction(){
        if(Grid.SelectedItem is not ActionSpec a)return;
        var d=new ActionEditDialog(_cfg,a,noPlanCall:true){Owner=this};
        // Writes the result back at the original index, so the edited action keeps its position.
        if(d.ShowDialog()==true&&d.Result!=null)Items[Items.IndexOf(a)]=d.Result;
    }
    void Remove_Click(object s,RoutedEventArgs e){
        if(Grid.SelectedItem is ActionSpec a)Items.Remove(a);
    }
    void Up_Click(object s,RoutedEventArgs e)=>MoveRow(-1);
    void Down_Click(object s,RoutedEventArgs e)=>MoveRow(1);
    void MoveRow(int delta){
        int i=Grid.SelectedIndex,j=i+delta;
        // With no selection i is -1, and Up on the first row gives j=-1, so both do nothing.
        if(i<0||j<0||j>=Items.Count)return;
        Items.Move(i,j);
    }
    void Ok_Click(object s,RoutedEventArgs e){
        if(PlanName.Length==0){
            ThemedMessageBox.Show(this,"Ime ne može biti prazno.","Plan");return;
        }
        if(NameBox.IsEnabled&&_cfg.Planovi.ContainsKey(PlanName)){
            ThemedMessageBox.Show(this,$"Plan '{PlanName}' već postoji.","Plan");return;
        }
        DialogResult=true;
    }
}
