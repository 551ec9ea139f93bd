/*
 * Holds the editable comment, phone and address for an order. Save hands this whole object to the
 * save callback, which can read the trimmed or normalized values. The phone and address values are
 * empty unless the order is takeaway. The phone text is reformatted whenever it changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Formatting;

namespace EldeVex.Features.Menu;

public sealed partial class OrderDetailsViewModel : ObservableObject
{
    private readonly Action<OrderDetailsViewModel> _onSave;
    private readonly Action _onCancel;

    [ObservableProperty]
    private string _comment;

    [ObservableProperty]
    private string _phoneInput;

    [ObservableProperty]
    private string _address;

    public OrderDetailsViewModel(
        string tableTitle,
        bool isTakeaway,
        string comment,
        string? clientPhone,
        string deliveryAddress,
        Action<OrderDetailsViewModel> onSave,
        Action onCancel)
    {
        IsTakeaway = isTakeaway;
        _onSave = onSave;
        _onCancel = onCancel;
        TableTitle = tableTitle;
        // Backing fields are assigned directly, so construction raises no change notices and
        // doesn't run the phone change handler.
        _comment = comment;
        _phoneInput = Phone.FormatRu(clientPhone);
        _address = deliveryAddress;
    }

    public string TableTitle { get; }

    public bool IsTakeaway { get; }

    public string Eyebrow => IsTakeaway ? "Детали выноса" : "Комментарий";

    public string CommentValue => Comment.Trim();

    public string PhoneValue => IsTakeaway ? Phone.Normalized(PhoneInput) : string.Empty;

    public string AddressValue => IsTakeaway ? Address.Trim() : string.Empty;

    [RelayCommand]
    private void Save()
    {
        _onSave(this);
    }

    [RelayCommand]
    private void Cancel()
    {
        _onCancel();
    }

    partial void OnPhoneInputChanged(string value)
    {
        var formatted = Phone.FormatRu(value);
        // Assigning PhoneInput re-enters this handler, and the comparison ends the loop once
        // formatting returns its input unchanged.
        if (formatted != value)
            PhoneInput = formatted;
    }
}
