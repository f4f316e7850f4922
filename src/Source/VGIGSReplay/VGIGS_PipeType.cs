/*
 * Defines two shared constants: a buffer size of 8192 and a pipe name string.
 */
namespace BraroRio
{
	static class VGIGSType
	{
		public const int VGIGS_BUFFER_SIZE = 8192;
		public const string GS_PIPE_NAME = "Brarefens_Generator_GS";
	}
}
