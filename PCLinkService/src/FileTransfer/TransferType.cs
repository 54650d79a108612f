namespace PCLinkService.FileTransfer
{
    /// <summary>
    /// Selects how files move between the PC and the phone.
    /// </summary>
    enum TransferType
    {
        MTP,
        TCP,
        // A USB receive is an MTP pull; the stop handlers name it USB.
        USB = MTP
    };
}
