namespace NoahWebIntegration
{
    /// <summary>
    /// Delegate delPatientUpdate
    /// </summary>
    /// <param name="NoahGuid">The noah unique identifier.</param>
    /// <param name="BusinessSystemID">The business system identifier.</param>
    /// <returns>Returns int.</returns>
    public delegate int delPatientUpdate(string NoahGuid, string BusinessSystemID);
} // Namespace NoahWebIntegration
