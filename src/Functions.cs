namespace RendaVex
{
  public static class Functions
  {
    // The messages are written in the program's own language and no translation is shipped,
    // so every language gets the message as it is written.
    public static string GetTranslatedMessage(int languageID, string message)
    {
      return message;
    }
  }
}
