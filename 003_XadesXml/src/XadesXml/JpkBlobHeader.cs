namespace XadesXml
{
    // Klasa do przechowywania nagłówków blobów
    public class JpkBlobHeader
    {
        public string Key { get; set; }
        public string Value { get; set; }
        // Inicjalizacja klasy
        public JpkBlobHeader()
        {
            Key = "";
            Value = "";
        }
    }
}
