namespace Link {
	/// <summary>
	/// Defines error codes that Link Manager error condition status
	/// </summary>
	public enum eLinkManager {
		/// <summary>
		/// Successful connection and link
		/// </summary>
		Success = 1,		

		/// <summary>
		/// An unknown error that does not fit in the other categories, generally there will be a message
		/// </summary>
		OtherError = 0,
	
		/// <summary>
		/// The unit management (Device manager)  API returned an error
		/// </summary>
		UmeError = -1,		
	
		/// <summary>
		/// Error connecting , e.g. no device
		/// </summary>
		ConnectionError = -2,	

		/// <summary>
		/// An error in the threading during an asynchronous connection
		/// </summary>
		ThreadError = -3,
	}
}
