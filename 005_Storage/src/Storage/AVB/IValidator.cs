namespace TELTANEX.VALRIBEX.Storage.AVB
{
    using TELTANEX.VALRIBEX.TeltaNexLib.HiQNet;
    
    public interface IValidator
    {
        int Listen { get; }
        int Talk { get; }
        event ValidationEventHandler ValidationChanged;
    }
}
