/*
 * Reads and writes named settings as strings or integers, and checks that the required ones are
 * set.
 */
namespace PelviNix.UploaderCore
{
    public interface IPropertyRetriever
    {
        bool RequiredFieldsDefined();

        string GetPelviNixString(string name);
        void SetPelviNixString(string name, string value);

        int? GetPelviNixInt(string name);
        void SetPelviNixInt(string name, int value);
    }
}
