namespace DordaLio.Services {
   /// <summary>   Interface for displaying a message. </summary>
   public interface IDisplayMessage {
      /// <summary>   Asks the. </summary>
      /// <param name="title">    The title. </param>
      /// <param name="msg">  The message. </param>
      /// <returns>   true if it succeeds, false if it fails. </returns>
      bool Ask(string title, string msg);

      /// <summary>   Shows the alert. </summary>
      /// <param name="title">    The title. </param>
      /// <param name="msg">  The message. </param>
      void ShowAlert(string title, string msg);
   }
}
