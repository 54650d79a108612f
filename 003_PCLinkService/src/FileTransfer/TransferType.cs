namespace PCLinkService.FileTransfer
{
    /// <summary>
    /// Selects how files move between the PC and the phone.
    /// </summary>
    enum TransferType
    {
        MTP,
        TCP
    };
}
