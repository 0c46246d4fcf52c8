using System;
using System.Collections;
using System.Text;
using MathExt;

namespace Dranelix
{
	/// <summary>
	/// Doing a statistical based spam detection (Bayesian Filter)
	/// </summary>
	public class Classifier
	{
			
		protected static Classifier theClassifier;
		public static Classifier GetClassifier(){return theClassifier;}

		protected ClassifierConfig config=null;
		public enum classifierType:int{ MrRC2 };
		
		protected static classifierType classifier2Use;
		
		protected static double unknownTokenProbability;		// assumed probability of unknown Tokens (token=single word)
		protected static double probabilityCliff;				// Probability limit to guess as being identified

		protected static int mostSignificantProbCount;			// number of significant Probabilities to use for classification
		protected static double unknownTokenStrength;			// strength of authenticity of token probability.. unknownTokenProbability or stored 
		protected static double minimumProbStrength;			// lower limit to the distance from unknownTokenProbability to ignore token
		protected static int maxSubTokenCount;					// Maximum number of subsequent normalized tokens to construct composed tokens from

		static Classifier()
		{
			// Created before the limits below are read, so callers of GetClassifier see an
			// instance whose data stays null until LoadData runs.
			theClassifier=new Classifier();
			
			classifier2Use=classifierType.MrRC2;
			unknownTokenProbability=0.5;	
			probabilityCliff=0.9;
			mostSignificantProbCount=100; 
			unknownTokenStrength=0.45;		
			minimumProbStrength=0.1;
			maxSubTokenCount=2; // 1 word tokens and 2 word tokens
			
			// IncludeChars is a string of the form "A-Z;a-z;0-9;Ä;ä;Ö;ö;Ü;ü;ß;-;!;€;$;?".
			try
			{
				string includedChars=defaultIncludeChars;
				// An absent IncludeChars setting keeps the default; a malformed value throws inside
				// the setter and is swallowed here, leaving the default character set in force.
				if(Helpers.GetAppSettingString("IncludeChars",ref includedChars))
				{
					IncludeChars=includedChars;
				}


			}
			catch(Exception)
			{
				IncludeChars=defaultIncludeChars;
			}

			// Each setting keeps the default assigned above when its key is absent from the
			// settings.
			Helpers.GetAppSettingDouble("unknownTokenProbability",ref unknownTokenProbability);
			Helpers.GetAppSettingDouble("probabilityCliff",ref probabilityCliff);
			Helpers.GetAppSettingInt("mostSignificantProbCount",ref mostSignificantProbCount);
			Helpers.GetAppSettingDouble("unknownTokenStrength",ref unknownTokenStrength);
			Helpers.GetAppSettingDouble("minimumProbStrength",ref minimumProbStrength);
			Helpers.GetAppSettingInt("maxSubTokenCount",ref maxSubTokenCount);
		}
		
		public const string defaultIncludeChars="A-Z;a-z;0-9;Ä;ä;Ö;ö;Ü;ü;ß;-;!;€;$;?";
		/// <summary>
		/// Starts as the default string; the static constructor always runs the IncludeChars setter
		/// (with the setting, or with the default when the setting is absent or malformed), which
		/// fills the limit strings that IsCharIncluded reads.
		/// </summary>
		protected static string includedChars=defaultIncludeChars; 
		protected static string includedCharsLowerLimit=null;
		protected static string includedCharsUpperLimit=null;
		
		public Classifier()
		{}

		/// <summary>
		/// Loads the classifier data from an XML file. On failure an empty data set is used and the error is passed on.
		/// </summary>
		public virtual void LoadData(string fileName)
		{
			try
			{
				// Any failure, including a missing file, leaves an empty data set so
				// classification still works, then the caller still receives the error.
				config=ClassifierConfig.LoadData(fileName);
			}
			catch
			{
				config=new ClassifierConfig();
				throw;
			}
		}

		/// <summary>
		/// Saves the classifier data to an XML file.
		/// </summary>
		public virtual void SaveData(string fileName)
		{
			// Throws if LoadData was never called, since config starts null.
			config.SaveData(fileName);
		}

		/// <summary>
		/// Returns false both for an unknown url and for a stored value that is not an int; the
		/// cast exception is swallowed.
		/// </summary>
		protected static bool GetExplicitHash(string url, Hashtable explicitURLs, out int hash)
		{
			hash=0;
			try
			{
				object val=explicitURLs[url];
				if(val==null)
					return false;
				hash=(int)val;
				return true;
			}
			catch
			{
				return false;
			}
		}

		protected bool GetExplicitHamHash(string url, out int hash)
		{
			return GetExplicitHash(url,config.explicitHamURLs,out hash);
		}

		protected bool GetExplicitCommHash(string url, out int hash)
		{
			return GetExplicitHash(url,config.explicitCommURLs,out hash);
		}

		protected bool GetExplicitSpamHash(string url, out int hash)
		{
			return GetExplicitHash(url,config.explicitSpamURLs,out hash);
		}

		/// <summary>
		/// Sets or gets the characters handled by the classifier.
		/// The set method accepts a string in the same format as returned by the Get method.
		/// Syntax is is a semikolon separated list of characters to be "handled" by the classifier or ranges of characters.
		/// Special Symbols are "-" and ";" (backslashes are interpreted normal); the "-" is used to mark a inclusive character range,
		/// the ';' marks the end of a single character definition or of a range
		/// example: "a-c;d;e-g" implies the following characters included into the classifier: 'a','b','c','d','e','f' and 'g' 
		/// </summary>
		protected static string IncludeChars
		{
			get
			{
				return includedChars;
			}
			set
			{
				// Each parsed entry adds one char to both builders at the same index, so
				// lower[i]..upper[i] is one inclusive range; a single char has lower equal to
				// upper.
				StringBuilder includeCharsLowerSB=new StringBuilder();
				StringBuilder includeCharsUpperSB=new StringBuilder();

				if((value!=null)&&(value.Length>0))
				{		
					string trimmedValue=value.Trim();
					// Checked after Trim, so only inner spaces fail; the reported index is
					// relative to the trimmed string.
					int spaceIndex=trimmedValue.IndexOf(' ');
					if(spaceIndex>=0)
						throw new ApplicationException(Helpers.GetString("ConfigError_IncludeChars_Space", new object[]{spaceIndex}));
					int l=0;

					do
					{
						char c0=trimmedValue[l];
						// Capped at 3 because at most c0, a separator and a range end are
						// inspected before deciding.
						int leftCharCount=Math.Min(3,trimmedValue.Length-l); // how many characters left to look at (including c0)
						char c1; // char of the right of c0 -range or alone character
						switch(leftCharCount)
						{
							case 1: // only c0 left
								c1=trimmedValue[l];
								l++;
								break;
							// Two chars left can be neither a lone char nor a full range like
							// "a-c".
							case 2: // invalid, no more valid states possible
								throw new ApplicationException(Helpers.GetString("ConfigError_IncludeChars_End"));
							default: // leftCharCount>=3, check if range definition (c0='-', c1) or only use c0
								if(trimmedValue[l+1]==';') 
								{
									// c0 is a character to classify
									c1=trimmedValue[l];
									l+=2;
								} else if(trimmedValue[l+1]=='-')
								{
									// c0 is lower bound of a character range, c1 the upper bound
									c1=trimmedValue[l+2];
									// A range is the last entry only when exactly 3 chars remain;
									// otherwise the next char must be ';'.
									if(trimmedValue.Length-l>3) // if the ';' missing at end of expression
										if(trimmedValue[l+3]!=';')
											throw new ApplicationException(Helpers.GetString("ConfigError_IncludeChars_Sequence", new object[]{l+2}));
									// Jumping 4 past the end of a final range still ends the loop,
									// since the test is l less than Length.
									l+=4; // inc to begin of new range definition (steps over current range definiton ';' 'c0' '-' 'c1')
								} 
								else // syntax error
									throw new ApplicationException(Helpers.GetString("ConfigError_IncludeChars_Sequence", new object[]{l+2}));
								break;
						}

						// Normalize character range order, if needed switch c1 and c0
						if(c0>c1)
						{
							char c2=c1;
							c1=c0;
							c0=c2;
						}
						includeCharsLowerSB.Append(c0);
						includeCharsUpperSB.Append(c1);

					}while(l<trimmedValue.Length);

					includedChars=trimmedValue;
				}
				else
					includedChars=value;

				includedCharsLowerLimit=includeCharsLowerSB.ToString();
				includedCharsUpperLimit=includeCharsUpperSB.ToString();
			}
		}

		/// <summary>
		/// Returns true if the character c is a character to classify
		/// If no syntax check is performed, when the global included character definition string is set
		/// and the optimized lowerLimitIncludeChars/upperLimitIncludeChars used to quickly test, this method should
		/// return useless results
		/// </summary>
		/// <param name="c"></param>
		/// <returns></returns>
		public bool IsCharIncluded(char c)
		{
			// An empty or null definition accepts every character.
			if ((includedChars==null)||(includedChars.Length<=0))
				return true;
			int lowerLimitCharsCount=includedCharsLowerLimit.Length;
			for(int i=0;i<lowerLimitCharsCount;i++)
				if((includedCharsLowerLimit[i]<=c)&&(c<=includedCharsUpperLimit[i]))
					return true;
			return false;
		}

		protected string NormalizeString(string text)
		{	
			// return empty string if test==null
			if(text==null)
				return "";
	
			StringBuilder sb=new StringBuilder();
			
			// Starts true so leading separators produce no leading space; runs of excluded chars
			// collapse to one space. Example: "  Hi, Bob!" becomes "hi bob!" under the default
			// set.
			bool IsLastCharWhiteSpace=true;
			char currentChar;

			for(int i=0;i<text.Length;i++)
			{
				currentChar=text[i];
				if( char.IsWhiteSpace( currentChar ) || (!IsCharIncluded(currentChar)))
				{
					if(!IsLastCharWhiteSpace)
						sb.Append(' ');
					IsLastCharWhiteSpace=true;
				}
				else
				{
					// ToLower depends on the current culture.
					sb.Append( char.ToLower(currentChar) );
					IsLastCharWhiteSpace=false;
				}
			}

			return sb.ToString();
		}


		public enum Category:int {SPAM=0,   COMM=1,   HAM=2,  UNKNOWN=3 };


		public Category GetCategory(string url,string text, out bool isExplicit, out double prob, out string info)
	{
			info="";
			int explicitHash;
		if(url==null)
		{
			throw new ArgumentNullException("url");
		}
		
		// Order matters: a url listed as ham wins over the same url in the spam or comm lists.
		if(GetExplicitHamHash(url,out explicitHash))
		{
			info=Helpers.GetString("HTML_SR_ClassifierInfo_Explicit_Ham");
			isExplicit=true;
			prob=1.0;
			return Category.HAM;
		}

		if(GetExplicitSpamHash(url,out explicitHash))
		{
			info=Helpers.GetString("HTML_SR_ClassifierInfo_Explicit_Spam");
			isExplicit=true;
			prob=1.0;
			return Category.SPAM;
		}

		if(GetExplicitCommHash(url,out explicitHash))
		{
			info=Helpers.GetString("HTML_SR_ClassifierInfo_Explicit_Comm");
			isExplicit=true;
			prob=1.0;
			return Category.COMM;
		}

		isExplicit=false;
		return CalcCategory(url,text,out prob,out info);
	}

	public void MarkAsCategory(string url, string text, Category category)
	{
		if(url==null)
		{
			throw new ArgumentNullException("url");
		}
		
		string normalizedText=NormalizeString(url+" "+text);
		// The hash records which text was learned for the url, so marking the same text again in
		// the same category is a no-op. String.GetHashCode is not guaranteed stable across
		// runtimes, so saved hashes may not match after a platform change.
		int currentHash=normalizedText.GetHashCode();
		int explicitHash;

		switch(category)
		{
			case Category.HAM:
			{
				// Any existing mark is undone first, so token counts reflect each url only once;
				// with the text unchanged the old tokens come off exactly.
				if(GetExplicitSpamHash(url,out explicitHash)) MarkAsNeutral(url, text);
				else if(GetExplicitCommHash(url,out explicitHash)) MarkAsNeutral(url, text);
				else if(GetExplicitHamHash(url,out explicitHash))
					if (currentHash==explicitHash) return;
					else MarkAsNeutral(url,text);

				// Reached only after the url was removed from its list, so the Add below cannot
				// hit a duplicate key.
				ModifyTokensInHashtable(config.hamTokens,normalizedText,true);
				config.classifiedHams++;
				config.explicitHamURLs.Add(url,currentHash);
			}
			break;
			
			case Category.SPAM:
			{
				if(GetExplicitHamHash(url,out explicitHash)) MarkAsNeutral(url, text);
				else if(GetExplicitCommHash(url,out explicitHash)) MarkAsNeutral(url, text);
				else if(GetExplicitSpamHash(url,out explicitHash)) 
					if (currentHash==explicitHash) return;
					else MarkAsNeutral(url,text);
				
				ModifyTokensInHashtable(config.spamTokens,normalizedText,true);
				config.classifiedSpams++;
				config.explicitSpamURLs.Add(url,currentHash);
			}
			break;

			case Category.COMM:
			{
				if(GetExplicitHamHash(url,out explicitHash)) MarkAsNeutral(url, text);
				else if(GetExplicitSpamHash(url,out explicitHash)) MarkAsNeutral(url, text);
				else if(GetExplicitCommHash(url,out explicitHash)) 
					if (currentHash==explicitHash) return;
					else MarkAsNeutral(url,text);
				
				ModifyTokensInHashtable(config.commTokens,normalizedText,true);
				config.classifiedComms++;
				config.explicitCommURLs.Add(url,currentHash);
			}
			break;

			default:
				throw new ArgumentOutOfRangeException("category");
		}

	}

	public void MarkAsNeutral(string url, string text)
	{
		if(url==null)
		{
			throw new ArgumentNullException("url");
		}
		
		string normalizedText=NormalizeString(url+" "+text);
		int currentHash=normalizedText.GetHashCode();
		int explicitHash;

		if(GetExplicitHamHash(url,out explicitHash))
		{
			// Tokens are removed from the current text, not the text originally learned; if the
			// text changed, old counts stay and unrelated ones drop.
			ModifyTokensInHashtable(config.hamTokens,normalizedText,false);
			config.classifiedHams--;
			config.explicitHamURLs.Remove(url);
			
		}
		else if(GetExplicitSpamHash(url,out explicitHash))
		{
			ModifyTokensInHashtable(config.spamTokens,normalizedText,false);
			config.classifiedSpams--;
			config.explicitSpamURLs.Remove(url);
		}
		else if(GetExplicitCommHash(url,out explicitHash))
		{
			ModifyTokensInHashtable(config.commTokens,normalizedText,false);
			config.classifiedComms--;
			config.explicitCommURLs.Remove(url);
		}

	}

		protected string [] CreateTokenList(string normalizedText)
	{
		return CreateTokenListMrR(normalizedText);
	}

	protected string [] CreateTokenListMrR(string normalizedText)
	{
		string[] words=Helpers.RemoveEmpties(normalizedText.Split(' '));
		ArrayList alTokens=new ArrayList();
		StringBuilder sb=new StringBuilder();

		for(int len=1;len<=maxSubTokenCount;len++)
		{
			// Steps by len, so n-word tokens do not overlap. Example with words a b c and max 2:
			// a, b, c, "a b"; "b c" is never formed.
			for(int i=0;i+len<=words.Length;i+=len)
			{
				sb.Length=0;
				for(int j=i;j<i+len;j++)
				{
					if(j>i) sb.Append(" ");
					sb.Append(words[j]);
				}	
				bool contained=false;
				string newToken=sb.ToString();
				// Linear scan keeps each token once per text, making the build quadratic in word
				// count.
				foreach(string token in alTokens)
					if(token==newToken) 
					{
						contained=true;
						break;
					}
				if(!contained)
					alTokens.Add(newToken);
			}
		}
		
		return (string [])alTokens.ToArray(typeof(string));
	}


		protected void ModifyTokensInHashtable(Hashtable ht, string normalizedText, bool add)
		{
			string [] tokenList=CreateTokenList(normalizedText);
			
			if((tokenList==null)||(tokenList.Length==0)) return;

			for(int i=0;i<tokenList.Length;i++)
			{
				string token=tokenList[i];
				if(add) AddToken2Hashtable(ht,token);
				else RemoveTokenFromHashtable(ht,token);
			}
		}

		protected void AddToken2Hashtable(Hashtable ht,string token)
		{
			object val=ht[token];
			if(val==null) // unknown token
				ht[token]=1;
			else // known token
				ht[token]=1+(int)val;
		}

		protected void RemoveTokenFromHashtable(Hashtable ht,string token)
		{
			object val=ht[token];
			if(val==null) // unknown token
				return;
			
			int res=(int)val-1;
			// Drops entries at zero so removing a token never leaves a zero or negative count.
			if(res<=0)
			{
				ht.Remove(token);
				return;
			}

			ht[token]=res;
		}

		protected double SafeDiv(double a, double b)
		{
			if(b==0.0)
				return 1.0;
			return a/b;
		}


		protected double CalcTokenCatAProbability(string token,Hashtable catATokens, int numCatAs, Hashtable catBTokens, int numCatBs)
		{
				return CalcTokenCatAProbabilityMrR(token,catATokens,numCatAs,catBTokens,numCatBs);
		}

		protected static double CalcTokenCatAProbabilityMrR(string token,Hashtable catATokens, int numCatAs, Hashtable catBTokens, int numCatBs)
		{
			object objCAs=catATokens[token];
			double countCAs=objCAs==null?0.0:(int)objCAs;

			object objCBs=catBTokens[token];
			double countCBs=objCBs==null?0.0:(int)objCBs;

			// Guard avoids division by zero when a category has no examples.
			if(numCatAs<=0) numCatAs=1;
			if(numCatBs<=0) numCatBs=1;

			//	because we store not only single word tokens but also two world tokens it
			//	is possible that the list of spam tokens knows far more tokens than ham or comm
			//	thats why its possible to have countCAs (containing the only 1-world-occurrences!)
			//	to be greater than the number of tokens in that category, because  numCatAs is
			//  the number of tokens plus the number of multi world tokens!

			if (numCatAs<countCAs && numCatAs>1) 
				countCAs = numCatAs;
			// Counts are capped at the example count, keeping CProbA and CProbB at most 1.
			if (numCatBs<countCBs && numCatBs>1) 
				countCBs = numCatBs;
			
			double CProbA = countCAs / numCatAs;
			double CProbB = countCBs / numCatBs;
			// Share of category A among both; 0 when A never saw the token, even if B did not
			// either.
			double CProbAOnly = CProbA > 0 ? CProbA / (CProbA + CProbB) : 0.0;
			double s = unknownTokenStrength;
	
			// Pulls toward unknownTokenProbability when the token is rare. Example: s=0.45, counts
			// 3 and 1 in 10 examples each: CProbAOnly=0.75, p=(0.225+3)/4.45, about 0.72.
			double p = (s * unknownTokenProbability + (countCAs+countCBs) * CProbAOnly) / (s + (countCAs+countCBs));

			return p;
		}

		protected string Array2String(Array ar)
		{
			// The length cap counts items, so the whole array is joined.
			return Array2String(ar,ar.Length);
		}

		protected string Array2String(Array ar,int length)
		{
			string str="";
			foreach(object o in ar)
			{
				str=str+"; "+o;
				length--;
				if(length<=0)
					break;
			}
			return (str.Trim(new char[]{' ',';'}));
		}

		protected double [] CalcTokenlistCatAProbs(string[] tokens, Hashtable catATokens, int numCatAs, Hashtable catBTokens, int numCatBs)
		{
			 if((tokens==null)||(tokens.Length==0))
				 return new double[0];

			 double[] probs=new double[tokens.Length];

			 for(int i=0;i<tokens.Length;i++)
                 probs[i]=CalcTokenCatAProbability(tokens[i],catATokens,numCatAs,catBTokens,numCatBs);
			
			 return probs;
		}




		protected int FilterSignificantProbs(string[] tokens,double[] probs)
		{
			if((probs==null)||(probs.Length<=0))
				return 0;

			IComparer Comparer=new SignificantProbComparer();
			// Sorts tokens in step with probs so later callers can pair them by index.
			System.Array.Sort(probs,tokens,Comparer);
			
			int a=Math.Min(mostSignificantProbCount,probs.Length);
			a=a-1;


			// Scans from the weakest kept entry down and cuts trailing entries closer to 0.5 than
			// minimumProbStrength; this assumes the comparer puts the strongest first.
			for(;a>=0;a--)
			{
				// minimumProbStrengt defines the minimum distance from 0.5 to accept the token 
				if(Math.Abs(0.5-probs[a])>=minimumProbStrength)
				  // These tokens are mostSignificant so remain in arrays 
				  break;
			}

			return a+1;
		}


		protected double CalcCombinedProbC2(double[] probs,int significantProbCount)
		{
			// if probs==null or probscount=0 return unknown token probability;
			if((probs==null)||(probs.Length<=0)||(significantProbCount<=0))
                return Classifier.unknownTokenProbability;
		
			double PP=1.0;
			double PQ=1.0;
			double nPP=0.0;
			double nPQ=0.0;
		
			for(int i=0;i<significantProbCount;i++)
			{
				double P=probs[i];
				int n=0;

				PQ=PQ * (1.0-P);
				// Frexp splits off a power of two, which is added back as n times ln 2 when taking
				// the log, so long products do not underflow to 0.
				if(PQ<1e-200) // prevent underflow of PP/PQ by repeated multiplying
				{
					PQ=MathExt.MathExt.Frexp(PQ, ref n );
					nPQ=nPQ+n;
				}

				PP=PP * P;
				if(PP<1e-200)
				{
					PP=MathExt.MathExt.Frexp(PP, ref n );
					nPP=nPP+n;
				}
			}
		
			PQ=Math.Log(PQ)+nPQ*MathExt2.Log2;
			PP=Math.Log(PP)+nPP*MathExt2.Log2;
		
			if(significantProbCount>0)
			{
				PQ=1.0-MathExt2.chi2Q(-2.0*PQ,2*significantProbCount);
				PP=1.0-MathExt2.chi2Q(-2.0*PP,2*significantProbCount);
				// Combines the two chi-square tests into 0..1; 0.5 means no evidence either way.
				return (PQ-PP+1.0)/2.0;
			}
			else return unknownTokenProbability;
		}


		protected double CalcCombinedProb(double[] probs,int significantProbCount)
		{
			return CalcCombinedProbC2(probs,significantProbCount);
		}

		//	the combining procedure does only return values in the range from (0 .. max(Distance))
		//  for each ProbCat (spam, comm and ham) but we want to get a percentage value whether this 
		//  text to analyze is a spam, comm or ham - so we sub the Common probability values;
		//
		//  but this isn't that simple becauf the 3D-spam-detection-field is a 3D-area => r>=0, a1>=0, a2>=0
		//  +-+-------
		//  |/
		//  +------
		//  |
		//	there is only the right-upper side of the distance function interesting if we don't
		//  get a NaN => Fehlerkorrektur:
		protected double CombineA(double Ax, double yA)
		{
			double A=0;

			// Check for inconsistence.. just take the very distance from left upper edge to the 
			// spam-detection-filed
			if(Ax>0) A=A + Ax;
			if(yA<0) A=A - yA;
			
			return A;
		}

		protected double GetNormalizingFactor(double a,double b, double c, double maxLength)
		{
			double EntireLength = Math.Sqrt(a*a+b*b+c*c);
			// Only shrinks; a vector already within maxLength keeps its length.
			if(EntireLength>maxLength)
				return (maxLength/EntireLength);
			return 1.0; // Factor==1 means 'no change'
		}

		protected Category CalcCategory(string url, string text, out double prob, out string info)
		{
			string normalizedText=NormalizeString(url+" "+text);
			string[] tokens=CreateTokenList(normalizedText);
			
			// calc the spam probabilities
			double[] spamProbs=CalcTokenlistCatAProbs(tokens,config.spamTokens,config.classifiedSpams,config.hamTokens,config.classifiedHams);			
			// Re-sorts tokens; later passes operate on the tokens already reordered by this sort,
			// which only changes which tokens each pass considers.
			int numSignificantSpamProbs=FilterSignificantProbs(tokens,spamProbs);
			double pSpam=CalcCombinedProb(spamProbs,numSignificantSpamProbs);
			
			// calc the comm probabilities
			double[] commProbs=CalcTokenlistCatAProbs(tokens,config.hamTokens,config.classifiedHams,config.commTokens,config.classifiedComms);			
			int numSignificantCommProbs=FilterSignificantProbs(tokens,commProbs);
			double pComm=CalcCombinedProb(commProbs,numSignificantCommProbs);

			// calc the ham probabilities
			double[] hamProbs=CalcTokenlistCatAProbs(tokens,config.commTokens,config.classifiedComms,config.spamTokens,config.classifiedSpams);			
			int numSignificantHamProbs=FilterSignificantProbs(tokens,hamProbs);
			double pHam=CalcCombinedProb(hamProbs,numSignificantHamProbs);
				
			// construct a 3d area with the 3 orthogonal support-line-vecotrs: 
			// a_ham (0.5,0.5,0) -> (1.0,0)  ; a_comm (0.5, 0,0.5) -> (0,1.0); a_spam (0,0.5,0.5) -> (0,1.0)
			// this symmetric distribution is choosen because the spam prob of a ham or comm test is (1-h)=s and (1-c)=s
			// and so the distribution is equal for each category

			// A_(123) = (yn - xn)/(1-0.5) with xn and yn n=1,2,3 the 3 dimensional x,y as defined above
			
			double ah=CombineA( pComm - unknownTokenProbability, pSpam - unknownTokenProbability );
			double ac=CombineA( pHam - unknownTokenProbability, pComm - unknownTokenProbability );
			double aspam=CombineA( pSpam - unknownTokenProbability, pHam - unknownTokenProbability );

			// constrain to within the unit cube, if the distance from origin to 
			// the spam-detection-field is larger then 1.0
			// reinterpret this grey-area with a normalizing factor to fully use the 3D area
			double normalizingFactor=GetNormalizingFactor(ah,ac,aspam,1.0);
			ah*=normalizingFactor;
			if(ah>1.0) ah=1.0;

			ac*=normalizingFactor;
			if(ac>1.0) ac=1.0;

			aspam*=normalizingFactor;
			if(aspam>1.0) aspam=1.0;
				
			info="";
			Category category=Category.UNKNOWN;
			// Checked in order spam, comm, ham, so spam wins when several reach the cliff.
			if(aspam>=probabilityCliff)
			{
				prob=aspam;
				category=Category.SPAM;
			}
			else if(ac>=probabilityCliff)
			{
				prob=ac;
				category=Category.COMM;
			}
			else if(ah>=probabilityCliff)
			{
				prob=ah;
				category=Category.HAM;
			}
			else 
			{
				prob=Classifier.unknownTokenProbability;
				category=Category.UNKNOWN;
			}
				

			BuildClassificationInfo(prob,category,out info);

			return category;
		}

		protected void BuildClassificationInfo(double prob, Category category, out string info)
		{
			switch(category)
			{
				case Category.SPAM:
				{
					info=Helpers.GetString("HTML_SR_ClassifierInfo_Spam",prob.ToString("p0"));
				}
				break;

				case Category.COMM:
				{
					info=Helpers.GetString("HTML_SR_ClassifierInfo_Comm",prob.ToString("p0"));
				}
				break;

				case Category.HAM:
				{
					info=Helpers.GetString("HTML_SR_ClassifierInfo_Ham",prob.ToString("p0"));
				}
				break;

				case Category.UNKNOWN:
				default:
				{
					info=Helpers.GetString("HTML_SR_ClassifierInfo_Unknown");
				}
				break;
			}
		}

		protected void BuildClassificationInfoTokenLevel(string[] tokens, double[] probs,int significantProbCount,double prob,Category category,ref string info)
		{
			StringBuilder classificationInfo=new StringBuilder(" --- ");
			classificationInfo.Append(Helpers.GetString("HTML_SR_ClassifierInfo_Tokens",category.ToString()));
			classificationInfo.Append(" ");
			
			// Expects tokens and probs sorted by FilterSignificantProbs and at least
			// significantProbCount entries long.
			for(int i=0;i<Math.Min(significantProbCount,20);i++) // show only 20 most significant tokens for same speed
			{
				string token=tokens[i];
				double tokenProb=probs[i];
				if(i>0) classificationInfo.Append(" - ");
				classificationInfo.Append(token);
				classificationInfo.Append("(");
				classificationInfo.Append(tokenProb.ToString("p0"));
				classificationInfo.Append(")");
			}

			info+=classificationInfo;
		}
	}
}
