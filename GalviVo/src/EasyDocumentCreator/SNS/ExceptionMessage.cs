namespace EasyDocumentCreator.SNS
{
    /// <summary>
    /// Progress values the plug-ins report to the host; SUCCESS closes a batch.
    /// </summary>
    public class ExceptionMessage
    {
        public const uint SUCCESS = 100;
    }
}
