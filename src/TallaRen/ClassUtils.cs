/*
 * Small parameter holders: a shared ParamType base, a subsystem carrying a name and an ArrayList
 * of parameters, and a single coded, named parameter.
 */
using System;


namespace TallaRen
{
	internal class ClassUtils {
		public ClassUtils(){		}
	}

	internal class UParamCommon{ public Int32 ParamType; }
	internal class USubSystem:	UParamCommon
	{
		public System.Collections.ArrayList MParam;
		public System.String SystemName;
		
		public USubSystem()
		{
			MParam = new System.Collections.ArrayList();
		}
	}

	internal class UParam:UParamCommon
	{
		public Int32   ParamCode;
		public System.String   ParamName;
	}
}
