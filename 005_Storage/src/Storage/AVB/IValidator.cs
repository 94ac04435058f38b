/*
 * Exposes int Listen and Talk values and a ValidationChanged event.
 */
namespace TELTANEX.VALRIBEX.Storage.AVB
{
    
    public interface IValidator
    {
        int Listen { get; }
        int Talk { get; }
        event ValidationEventHandler ValidationChanged;
    }
}
