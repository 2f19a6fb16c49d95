// ReSharper disable once CheckNamespace

using CommunityToolkit.Mvvm.ComponentModel;

namespace MineLia.States.Devices.Models;

public partial class CloudData : ObservableObject
{
    /// <summary>
    /// Each field gets a generated public property that raises change notifications when set.
    /// </summary>
    [ObservableProperty] private string _tenantId;
    [ObservableProperty] private string _tenantName;
    [ObservableProperty] private string _locationId;
    [ObservableProperty] private string _locationName;

    #region Constructor

    /// <summary>
    /// Assigns the backing fields directly, so no change notifications fire while the object is
    /// being constructed.
    /// </summary>
    public CloudData(string tenantId,string tenantName, string locationId,string locationName)
    {
        _tenantId = tenantId;
        _tenantName = tenantName;
        _locationId = locationId;
        _locationName = locationName;
    }

    #endregion
}
