/*
 * Lets the user pick a Windows service from all installed services, sorted by service name and
 * filtered by case-insensitive text in the name or display name. The current service, if found, is
 * selected and scrolled into view. Selected holds the chosen service name once the dialog returns
 * true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MaintenanceWorker.Forms;

public partial class ServicePickerDialog:ThemedWindow{
    public sealed record ServiceRow(string Name,string Display,string Status);
    public string? Selected{get;private set;}
    ServiceRow[] _all=Array.Empty<ServiceRow>();
    public ServicePickerDialog(string? current){
        InitializeComponent();
        try{
            _all=System.ServiceProcess.ServiceController.GetServices().OrderBy(s=>s.ServiceName)
                .Select(s=>new ServiceRow(s.ServiceName,s.DisplayName,s.Status.ToString())).ToArray();
        }catch{}
        Fill();
        if(!string.IsNullOrEmpty(current)){
            var row=_all.FirstOrDefault(r=>r.Name==current);
            if(row!=null){Grid.SelectedItem=row;Grid.ScrollIntoView(row);}
        }
        MaintenanceWorker.Services.WindowStateStore.Restore(this);
    }
    void Fill(){
        var f=FilterBox.Text.Trim();
        Grid.ItemsSource=f.Length==0?_all:_all.Where(s=>s.Name.Contains(f,StringComparison.OrdinalIgnoreCase)
            ||s.Display.Contains(f,StringComparison.OrdinalIgnoreCase)).ToArray();
    }
    void Filter_Changed(object s,TextChangedEventArgs e)=>Fill();
    void Grid_DoubleClick(object s,MouseButtonEventArgs e)=>Accept();
    void Pick_Click(object s,RoutedEventArgs e)=>Accept();
    void Accept(){
        Selected=(Grid.SelectedItem as ServiceRow)?.Name;
        // With no row selected the dialog stays open.
        if(Selected==null)return;
        DialogResult=true;
    }
}
