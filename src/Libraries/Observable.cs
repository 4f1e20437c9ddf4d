namespace EvraNix.Observable;

/// <summary>
/// The collection the read models expose for binding.
/// </summary>
public class ObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>
{
}
