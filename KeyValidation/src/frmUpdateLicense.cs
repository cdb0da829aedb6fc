namespace KeyValidation
{
    /// <summary>
    /// The License key dialog used for entering a new key in place of the installed one.
    /// </summary>
    public class frmUpdateLicense : frmLicense
    {
        public frmUpdateLicense()
        {
            this.Name = "frmUpdateLicense";
        }
    }
}
