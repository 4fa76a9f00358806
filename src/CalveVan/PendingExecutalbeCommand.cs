/*
 * Holds one sent command awaiting its reply, with send time, retry and send counts and last send
 * result; the loop uses IsTxFailed and IsExpired to choose between resending, waiting and failing.
 */
namespace CalveVan {

  internal class PendingExecutalbeCommand {

    int MaxRetries = 3;

    public IExecutableCommand executableCommand;

    public long sendTime;
    public int retryCount;
    public int responseTimeout;
    public bool txSuccess;
    public int txCount = 1;

    public PendingExecutalbeCommand(IExecutableCommand executableCommand, long sendTime, int responseTimeout) {
      this.executableCommand = executableCommand;
      this.sendTime = sendTime;
      this.responseTimeout = responseTimeout;
      this.retryCount = 0;
      // Handshake requests ignore the passed timeout and always get 2000 ms and five retries.
      if (executableCommand.OriginatingIntent is CommandIntent_RequestHandshake) {
        this.responseTimeout = 2000;
        this.MaxRetries = 5;
      }
    }

    //Computed property to determine if the packet has retried too many times
    public bool IsTxFailed => retryCount >= MaxRetries;

    public bool IsExpired => SerialTime.Now > sendTime + responseTimeout;
  }

}
