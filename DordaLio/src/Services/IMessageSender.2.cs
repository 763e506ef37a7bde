namespace DordaLio.Services {
   /// <summary>   Interface for sending a message. </summary>
   public interface IMessageSender {
      /// <summary>   Shows the given message. </summary>
      /// <param name="msg">  The message. </param>
      void Show(string msg);

      /// <summary>   Hides this object. </summary>
      void Hide();
   }
}
