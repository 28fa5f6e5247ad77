/*
 * Exception that carries a numeric exit code, one of the constants below, along with its message.
 */
using System;

namespace DrataVo
{
	public class FalhaPatcher : Exception
	{
		public readonly int Codigo;
		public const int Erro = 1;
		public const int Uso = 2;
		public const int ClienteRecusado = 3;
		public const int ServidorRecusou = 4;
		public FalhaPatcher(int codigo, string msg) : base(msg) { Codigo = codigo; }
	}
}
