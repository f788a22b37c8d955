/*
 * Helpers that read and write native objects through raw pointers and fixed byte offsets. They
 * cover a named Win32 mutex used as a system-wide flag, a trace file handle, Windows version
 * checks, wide-string helpers, and the state of zlib and gzip streams. The mutex calls run in this
 * order: setInitialOwner, then create, then wait and release, then close. A zlib stream is built
 * by zlib_base_construct. Each step then runs zlib_base_before, deflate or inflate, and
 * zlib_base_after, and zlib_base_reset and zlib_base_destroy finish it. Many of the remaining
 * members release a buffer or pass a stored pointer on only when a pointer or flag is set, and
 * several clear that flag so a repeated call does nothing.
 */
using System.Runtime.InteropServices;

namespace SetupDll_VS2019_Qt.Tormera_Tech.MelnoRio
{
    partial class Module1
    {
        /// <summary>
        /// Writes a null-terminated string into the range from pStart to pEnd and returns the first
        /// byte after it, so calls can be chained to pack several strings into one buffer. An empty
        /// range, a null or empty string, or too little room leaves the cursor at pStart and sets
        /// *ppszBufferString to null. Example: "abc" needs 4 bytes. With 10 bytes free, bty
        /// receives the destination, the 10 free bytes, the source and 4, and pStart + 4 is
        /// returned.
        /// </summary>
        unsafe static internal byte* copyStringToBuffer(byte* pStart, byte* pEnd, sbyte* pszString, sbyte** ppszBufferString)
        {
            byte* pRes;
            if (pStart == pEnd || pszString == null || *pszString == 0)
            {
                if (ppszBufferString != null)
                    *ppszBufferString = null;
                pRes = pStart;
            }
            else
            {
                uint nStrLen;
                if (pszString == null)
                {
                    nStrLen = 1;
                }
                else
                {
                    sbyte* p = pszString;
                    while (*p != 0)
                        ++p;

                    // The length includes the terminator, so "abc" gives 4.
                    nStrLen = (uint)(p - pszString + 1);
                }

                uint l = nStrLen;

                uint nLen = (uint)(pEnd - pStart);

                // An exact fit is accepted: with 4 bytes free and l equal to 4, the copy goes
                // ahead.
                if (nLen < l)
                {
                    if (ppszBufferString != null)
                        *ppszBufferString = null;
                    pRes = pStart;
                }
                else
                {
                    bty(pStart, nLen, pszString, l);

                    if (ppszBufferString != null)
                        *ppszBufferString = (sbyte*)pStart;

                    pRes = pStart + l;
                }
            }

            return pRes;
        }

        /// <summary>
        /// The object is not read. This only calls CoUninitialize, which must be paired with an
        /// earlier successful COM initialization on the same thread.
        /// </summary>
        public static unsafe void ShellExecuter_uninitialize(ShellExecuter* a)
        {
            CoUninitialize();
        }

        /// <summary>
        /// Returns the value at offset 56 when offset 116 is zero, and the value at offset 116 when
        /// offset 56 is zero. Returns null when both are non-zero. When both are zero, the zero
        /// from offset 56 is returned.
        /// </summary>
        public static unsafe void* bud(ShellExecuter* a)
        {
            return *(int*)((byte*)a + 116) == 0 ? (void*)*(int*)((byte*)a + 56) :
                *(int*)((byte*)a + 56) == 0 ? (void*)*(int*)((byte*)a + 116) : (void*)null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool startsWithNoCase(char* str, char* prefix)
        {
            char* p = prefix;
            while (*(short*)p != 0)
                ++p;

            // The length counts characters before the terminator. An empty prefix gives 0, so it
            // returns false instead of matching every string.
            int len = (int)(p - prefix);
            // The comparison is case-insensitive and limited to the prefix length. For example,
            // "SETUP.EXE" against "setup" compares 5 characters and returns true.
            return len != 0 && _wcsnicmp(str, prefix, (uint)len) == 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool isWinXPOrLater()
        {
            return IsWindowsVersionOrGreater(5, 1, 0);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool isWinVistaOrLater()
        {
            return IsWindowsVersionOrGreater(6, 0, 0);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool CSystemWideFlag_exists(CSystemWideFlag* a)
        {
            bool result2 = false;

            // The mutex is opened with no initial ownership. Any handle obtained is closed before
            // returning, so the probe holds nothing afterwards.
            void* mutex = CreateMutexW(null, 0, cxi((ATL.af*)((byte*)a + 4)));
            if (mutex != null)
            {
                uint lastError = GetLastError();
                // 183 is ERROR_ALREADY_EXISTS and 5 is ERROR_ACCESS_DENIED, and both are read as
                // the mutex already existing. When CreateMutexW returns null, the result stays
                // false whatever the error.
                if (lastError == 183 || lastError == 5)
                    result2 = true;
                CloseHandle(mutex);
            }

            return result2;
        }

        /// <summary>
        /// Creates or opens the named mutex and stores the handle at offset 8, even when the mutex
        /// already existed. Returns true only when this call created it; on false with a stored
        /// handle, CSystemWideFlag_close still has to close it. Initial ownership comes from the flag
        /// set by CSystemWideFlag_setInitialOwner, so that must run first, and Win32 applies it only
        /// when the mutex is newly created.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool CSystemWideFlag_create(CSystemWideFlag* a)
        {
            int creationOptions = *((byte*)a + 12) != 0 ? 1 : 0;
            *(int*)((byte*)a + 8) = (int)CreateMutexW(null, creationOptions, cxi((ATL.af*)((byte*)a + 4)));
            if (*(int*)((byte*)a + 8) == 0)
                return false;

            uint lastError = GetLastError();
            if (lastError != 183 && lastError != 5)
                return true;

            return false;
        }

        public static unsafe CSystemWideFlag.TWaitResult CSystemWideFlag_wait(CSystemWideFlag* a, uint dwMilliseconds)
        {
            uint waitResult = WaitForSingleObject((void*)*(int*)((byte*)a + 8), dwMilliseconds);
            // WAIT_OBJECT_0 maps to 0 and WAIT_TIMEOUT maps to 1. Every other result,
            // WAIT_ABANDONED and WAIT_FAILED included, maps to 2. After WAIT_ABANDONED the thread
            // does own the mutex, so a result of 2 does not always mean nothing is held.
            switch (waitResult)
            {
                case 0:
                    return 0;
                case 0x102:
                    return (CSystemWideFlag.TWaitResult)1;
                default:
                    return (CSystemWideFlag.TWaitResult)2;
            }
        }

        /// <summary>
        /// ReleaseMutex fails unless the calling thread owns the mutex. Ownership comes from a
        /// successful CSystemWideFlag_wait or from initial ownership in CSystemWideFlag_create.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool CSystemWideFlag_release(CSystemWideFlag* a)
        {
            return ReleaseMutex((void*)*(int*)((byte*)a + 8)) != 0;
        }

        public static unsafe void CSystemWideFlag_close(CSystemWideFlag* a)
        {
            // Both 0 and -1 count as no handle. Zeroing the field after CloseHandle makes a second
            // call do nothing.
            if ((*(int*)((byte*)a + 8) != 0) && (-1 != *(int*)((byte*)a + 8)))
            {
                CloseHandle((void*)*(int*)((byte*)a + 8));
                *(int*)((byte*)a + 8) = 0;
            }
        }

        /// <summary>
        /// The byte at offset 12 is read by CSystemWideFlag_create as the bInitialOwner argument.
        /// </summary>
        public static unsafe void CSystemWideFlag_setInitialOwner(CSystemWideFlag* a, [MarshalAs(UnmanagedType.U1)] bool bSetInitialOwnerToTrue)
        {
            *(bool*)((byte*)a + 12) = bSetInitialOwnerToTrue;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool systemTimesEqual(_SYSTEMTIME* t1, _SYSTEMTIME* t2)
        {
            // The offsets follow SYSTEMTIME: year, month, day, hour, minute, second and
            // milliseconds. Offset 4, wDayOfWeek, is not compared, so two times with the same date
            // and clock time but different weekday values compare equal.
            bool equal = (*(ushort*)t1 == *(ushort*)t2) &&
                (*(ushort*)((byte*)t1 + 2) == *(ushort*)((byte*)t2 + 2)) &&
                (*(ushort*)((byte*)t1 + 6) == *(ushort*)((byte*)t2 + 6)) &&
                (*(ushort*)((byte*)t1 + 8) == *(ushort*)((byte*)t2 + 8)) &&
                (*(ushort*)((byte*)t1 + 10) == *(ushort*)((byte*)t2 + 10)) &&
                (*(ushort*)((byte*)t1 + 12) == *(ushort*)((byte*)t2 + 12)) &&
                (*(ushort*)((byte*)t1 + 14) == *(ushort*)((byte*)t2 + 14));

            return equal;
        }

        public static unsafe void XYTraceHelper_closeFile(XYTraceHelper* a)
        {
            // The handle lives at offset 0, and -1 is its closed marker, while CSystemWideFlag
            // resets its handle to 0. Setting -1 afterwards lets later calls skip CloseHandle.
            if (*(int*)a != 0 && -1 != *(int*)a)
            {
                CloseHandle((void*)*(int*)a);
            }
            *(int*)a = -1;
        }

        public static unsafe void* XYTraceHelper_reopenFile(XYTraceHelper* a)
        {
            if (*(int*)a != 0 && -1 != *(int*)a)
                CloseHandle((void*)*(int*)a);

            *(int*)a = -1;

            *(int*)a = (int)CreateFileW((char*)((byte*)a + 36), 0x40000000, 1u, null, 3u, 0x80u, null);
            // Move method 2 is FILE_END, so later writes append to the existing contents.
            SetFilePointer((void*)*(int*)a, 0, null, 2u);

            GetLastError();

            // Returns the stored handle, which is -1 (INVALID_HANDLE_VALUE) when CreateFileW
            // failed, so callers must check it.
            return *(void**)a;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool bva(XYTraceHelper* a)
        {
            return *((sbyte*)a + 4) != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool bvb(XYTraceHelper* a)
        {
            return *((sbyte*)a + 0x7F6) != 0;
        }

        public static unsafe void XYTraceHelper_close(XYTraceHelper* a)
        {
            if (*(int*)a != 0 && -1 != *(int*)a)
            {
                CloseHandle((void*)*(int*)a);
            }
            *(int*)a = -1;
            // A second resource is also released: a non-zero value at offset 16 is passed to cxn
            // and then zeroed, so a repeated call skips it.
            if (*(int*)((byte*)a + 16) != 0)
            {
                cxn(*(int*)((byte*)a + 16));
                *(int*)((byte*)a + 16) = 0;
            }
        }

        /// <summary>
        /// Copies only the first 32-bit word of a into b and returns b, the same pattern as bvn and
        /// cdi.
        /// </summary>
        public static unsafe std.ia* bvg(std.ic* a, std.ia* b)
        {
            *(int*)b = *(int*)a;
            return b;
        }

        public static unsafe std.ee* bvj(std.ee* a, char* _Ptr)
        {
            char* ptr;
            uint nLen;
            // The length excludes the terminator, so L"ab" gives 2. The pointer and this count go
            // to bvw.
            if (*(ushort*)_Ptr == 0)
                nLen = 0;
            else
            {
                ptr = _Ptr;
                while ((*(short*)ptr) != 0)
                    ++ptr;

                nLen = (uint)(ptr - _Ptr);
            }

            return bvw(a, _Ptr, nLen);
        }

        public static unsafe void bvl(std.id* a)
        {
            std.ie* s = (std.ie*)*(int*)a;
            bkm(s, 1u, 32u);
        }

        public static unsafe std.ih* bvn(std.ic* a, std.ih* b)
        {
            *(int*)b = *(int*)a;
            return b;
        }

        public static unsafe std.hz* bvq(std.ee* a, std.hz* b)
        {
            std.fw* s = (std.fw*)a;
            // A value below 8 at offset 20 means the characters are stored inside the object, so
            // the object's own address is written to b. Otherwise the pointer kept at offset 0 is
            // written. wstring_moveFrom uses the same test.
            if (8u <= (uint)*((int*)s + 5))
            {
                *(int*)b = *(int*)s;
            }
            else
            {
                *(int*)b = (int)s;
            }

            return b;
        }

        public static unsafe std.ig* bvr(std.ig* a)
        {
            std.ie* tmp;
            *(int*)((byte*)a + 4) = 0;
            *(int*)a = 0;
            // Both words are cleared first, so bvx sees a zeroed object before its result is
            // stored at offset 0.
            tmp = bvx(a, 0, 0);
            *(int*)a = (int)tmp;

            return a;
        }

        /// <summary>
        /// Compares exactly _Count UTF-16 units as unsigned values and returns -1, 0 or 1 at the
        /// first difference. Null characters are not treated specially. Example: "ab" against "ac"
        /// with count 2 stops at 0x62 against 0x63 and returns -1. A count of 0 returns 0.
        /// </summary>
        public static unsafe int compareWideChars(char* _First1, char* _First2, uint _Count)
        {
            uint v3;
            char* v4;
            char* v5;
            int result2;

            if (_Count == 0)
                result2 = 0;
            else
            {
                v3 = _Count;
                v5 = _First1;
                v4 = _First2;
                while (v3 > 0u)
                {
                    if (*(ushort*)v5 != *(ushort*)v4)
                    {
                        result2 = *(ushort*)v5 >= *(ushort*)v4 ? 1 : -1;
                        return result2;
                    }
                    ++v5;
                    ++v4;
                    --v3;
                }
                result2 = 0;
            }

            return result2;
        }

        public static unsafe void wstring_moveFrom(std.ee* a, std.ee* _Right)
        {
            uint v2;
            char** v3;

            // When the source capacity is below 8, the characters are stored inline and are copied
            // with their terminator. A size of 3 copies 4 characters, which is 8 bytes.
            if ((uint)(*(int*)((byte*)_Right + 20)) < 8u)
            {
                v2 = (uint)*(int*)((byte*)_Right + 16) + 1;
                if (v2 != 0)
                    memmove(a, _Right, v2 * 2);
            }
            else
            {
                // For a heap buffer the pointer is taken over, and the source pointer is set to 0
                // so _Right no longer refers to that buffer.
                v3 = (char**)a;
                if (v3 != null)
                {
                    *(int*)v3 = *(int*)_Right;
                }
                *(int*)_Right = 0;
            }
            *(int*)((byte*)a + 16) = *(int*)((byte*)_Right + 16);
            *(int*)((byte*)a + 20) = *(int*)((byte*)_Right + 20);
            // Size and capacity have already been copied to a, so _Right is passed to bry only
            // after a holds its contents.
            bry(_Right, false, 0u);
        }

        public static unsafe std.ee* brt(std.ee* a, char* _Ptr)
        {
            char* end;
            uint count;
            // The length is found by the same scan as in bvj, and then the three-argument brt
            // overload is called.
            if (*(ushort*)_Ptr == 0)
                count = 0;
            else
            {
                end = _Ptr;
                while ((*(short*)end) != 0)
                    ++end;

                count = (uint)(end - _Ptr);
            }

            return brt(a, _Ptr, count);
        }

        public static unsafe int zlib_error_code(boost.iostreams.zlib_error* a)
        {
            return *(int*)((byte*)a + 20);
        }

        public static unsafe void* zlib_base_stream(boost.iostreams.detail.zlib_base* a)
        {
            return *(void**)a;
        }

        /// <summary>
        /// Offset 8 is the copy of the running CRC that zlib_base_reset leaves in place.
        /// </summary>
        public static unsafe uint zlib_base_crc(boost.iostreams.detail.zlib_base* a)
        {
            return (uint)(*(int*)((byte*)a + 8));
        }

        /// <summary>
        /// Filled from the z_stream total_in by zlib_base_after, so it reflects the state after the
        /// last zlib_base_after call.
        /// </summary>
        public static unsafe int zlib_base_totalIn(boost.iostreams.detail.zlib_base* a)
        {
            return *(int*)((byte*)a + 16);
        }

        /// <summary>
        /// Filled from the z_stream total_out by zlib_base_after.
        /// </summary>
        public static unsafe int zlib_base_totalOut(boost.iostreams.detail.zlib_base* a)
        {
            return *(int*)((byte*)a + 20);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool bxf(boost.iostreams.detail.gzip_header* a)
        {
            // Compares the state word at offset 68 with 13.
            return *(int*)((byte*)a + 68) == 13;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool bxi(boost.iostreams.detail.gzip_header* a)
        {
            // Tests bit 0 of the flags word at offset 64.
            return (*(int*)((byte*)a + 64) & 1) != 0;
        }

        public static unsafe int bxj(boost.iostreams.detail.gzip_header* a)
        {
            return *(int*)((byte*)a + 48);
        }

        public static unsafe long bxk(boost.iostreams.detail.gzip_header* a)
        {
            return *(long*)((byte*)a + 56);
        }

        /// <summary>
        /// Copies the object member by member. The two std.ed members at offsets 0 and 24 go
        /// through dbl, and the scalar fields at offset 48 and at offsets 56 to 76 are assigned
        /// directly. The word at offset 52 is not copied.
        /// </summary>
        public static unsafe boost.iostreams.detail.gzip_header* bxm(boost.iostreams.detail.gzip_header* a, boost.iostreams.detail.gzip_header* A_0)
        {
            dbl((std.ed*)a, (std.ed*)A_0);
            dbl((std.ed*)((byte*)a + 24), (std.ed*)((byte*)A_0 + 24));
            *(int*)((byte*)a + 48) = *(int*)((byte*)A_0 + 48);
            *(long*)((byte*)a + 56) = *(long*)((byte*)A_0 + 56);
            *(int*)((byte*)a + 64) = *(int*)((byte*)A_0 + 64);
            *(int*)((byte*)a + 68) = *(int*)((byte*)A_0 + 68);
            *(int*)((byte*)a + 72) = *(int*)((byte*)A_0 + 72);
            *(int*)((byte*)a + 76) = *(int*)((byte*)A_0 + 76);

            return a;
        }

        /// <summary>
        /// Same layout as bxm, but the two std.ed members go through bmg.
        /// </summary>
        public static unsafe boost.iostreams.detail.gzip_header* dbt(boost.iostreams.detail.gzip_header* a, boost.iostreams.detail.gzip_header* A_0)
        {
            bmg((std.ed*)a, (std.ed*)A_0);
            bmg((std.ed*)((byte*)a + 24), (std.ed*)((byte*)A_0 + 24));
            *(int*)((byte*)a + 48) = *(int*)((byte*)A_0 + 48);
            *(long*)((byte*)a + 56) = *(long*)((byte*)A_0 + 56);
            *(int*)((byte*)a + 64) = *(int*)((byte*)A_0 + 64);
            *(int*)((byte*)a + 68) = *(int*)((byte*)A_0 + 68);
            *(int*)((byte*)a + 72) = *(int*)((byte*)A_0 + 72);
            *(int*)((byte*)a + 76) = *(int*)((byte*)A_0 + 76);

            return a;
        }

        public static unsafe boost.iostreams.detail.gzip_footer* gzip_footer_construct(boost.iostreams.detail.gzip_footer* a)
        {
            // The reset puts the footer in state 1 with everything zeroed, ready for
            // gzip_footer_process.
            gzip_footer_reset(a);
            return a;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool gzip_footer_done(boost.iostreams.detail.gzip_footer* a)
        {
            // State 3 is reached only after eight bytes have gone through gzip_footer_process:
            // four for the CRC and four for the size.
            return (*(int*)((byte*)a + 8) == 3);
        }

        public static unsafe uint gzip_footer_crc(boost.iostreams.detail.gzip_footer* a)
        {
            return (uint)(*(int*)a);
        }

        public static unsafe uint gzip_footer_size(boost.iostreams.detail.gzip_footer* a)
        {
            return (uint)(*(int*)((byte*)a + 4));
        }

        public static unsafe boost.iostreams.detail.gzip_footer* gzip_footer_copy(boost.iostreams.detail.gzip_footer* a, boost.iostreams.detail.gzip_footer* A_0)
        {
            *(int*)a = *(int*)A_0;
            *(int*)((byte*)a + 4) = *(int*)((byte*)A_0 + 4);
            *(int*)((byte*)a + 8) = *(int*)((byte*)A_0 + 8);
            *(int*)((byte*)a + 12) = *(int*)((byte*)A_0 + 12);

            return a;
        }

        /// <summary>
        /// The layout is the CRC at offset 0, the size at 4, the state at 8 and the byte index at
        /// 12. Bytes that arrive in any state other than 1 or 2, including 3, are ignored.
        /// </summary>
        public static unsafe void gzip_footer_process(boost.iostreams.detail.gzip_footer* a, sbyte c)
        {
            // The cast to byte keeps 0xFF as 255. Without it, the sign of sbyte -1 would fill the
            // upper bits before the shift.
            byte v3 = (byte)c;
            if (*(int*)((byte*)a + 8) == 1)
            {
                *(int*)a = *(int*)a + (v3 << ((*(int*)((byte*)a + 12)) * 8));
                if (*(int*)((byte*)a + 12) == 3)
                {
                    *(int*)((byte*)a + 8) = 2;
                    *(int*)((byte*)a + 12) = 0;
                }
                else
                {
                    ++*(int*)((byte*)a + 12);
                }
            }
            else if (*(int*)((byte*)a + 8) == 2)
            {
                *(int*)((byte*)a + 4) = *(int*)((byte*)a + 4) + (v3 << ((*(int*)((byte*)a + 12)) * 8));
                if (*(int*)((byte*)a + 12) == 3)
                {
                    *(int*)((byte*)a + 8) = 3;
                    *(int*)((byte*)a + 12) = 0;
                }
                else
                {
                    ++*(int*)((byte*)a + 12);
                }
            }
        }

        /// <summary>
        /// gzip_footer_process accumulates by addition, so the CRC, the size and the byte index must
        /// be zero before the first byte. State 1 means the CRC comes next.
        /// </summary>
        public static unsafe void gzip_footer_reset(boost.iostreams.detail.gzip_footer* a)
        {
            *(int*)((byte*)a + 12) = 0;
            *(int*)((byte*)a + 4) = 0;
            *(int*)a = 0;
            *(int*)((byte*)a + 8) = 1;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool error_category_equivalent(std.error_category* a, std.error_code* _Code, int _Errval)
        {
            std.error_category* category = (std.error_category*)*(int*)((byte*)_Code + 4);
            // Categories are matched by the int at offset 4 of each category object, not by
            // pointer identity, and then the code's value at offset 0 must equal _Errval.
            return *(int*)((byte*)a + 4) == *(int*)((byte*)category + 4) && *(int*)_Code == _Errval;
        }

        public static unsafe std.error_condition* error_category_makeCondition(std.error_category* a, std.error_condition* b, int _Errval)
        {
            *(int*)b = _Errval;
            *(int*)((byte*)b + 4) = (int)a;

            return b;
        }

        public static void byn()
        {

        }

        /// <summary>
        /// Allocates a 56-byte z_stream and stores its pointer at offset 0. No zlib init call is
        /// made here, and zlib_base_destroy frees the block with the same size. The CRC flag and both
        /// CRC words start at zero.
        /// </summary>
        public static unsafe boost.iostreams.detail.zlib_base* zlib_base_construct(boost.iostreams.detail.zlib_base* a)
        {
            z_stream_s* t = (z_stream_s*)@new(56u);
            *(int*)a = (int)t;

            *(sbyte*)((byte*)a + 4) = 0;
            *(int*)((byte*)a + 8) = 0;
            *(int*)((byte*)a + 12) = 0;

            return a;
        }

        public static unsafe void zlib_base_destroy(boost.iostreams.detail.zlib_base* a)
        {
            // Only the 56-byte block is freed. zlib's internal state is released by
            // zlib_base_reset with realloc false, which has to run first.
            delete((void*)*(int*)a, 56u);
        }

        public static unsafe void zlib_base_before(boost.iostreams.detail.zlib_base* a, sbyte** src_begin, sbyte* src_end, sbyte** dest_begin, sbyte* dest_end)
        {
            // On 32-bit builds the z_stream fields are next_in at offset 0, avail_in at 4,
            // next_out at 12 and avail_out at 16. Example: a 100-byte source range gives avail_in
            // 100. This must run before each zlib_base_deflate or zlib_base_inflate call.
            z_stream_s* t = (z_stream_s*)*(int*)a;
            *(int*)t = *(int*)src_begin;
            *((int*)t + 1) = (int)src_end - *(int*)src_begin;
            *((int*)t + 3) = *(int*)dest_begin;
            *((int*)t + 4) = (int)dest_end - (int)*(int*)dest_begin;
        }

        public static unsafe void zlib_base_after(boost.iostreams.detail.zlib_base* a, sbyte** src_begin, sbyte** dest_begin, [MarshalAs(UnmanagedType.U1)] bool compress)
        {
            z_stream_s* t = (z_stream_s*)*(int*)a;
            uint nCRC, nSize;
            // After a zlib step, next_out and next_in show how far zlib got in each buffer.
            sbyte* f_T
                = (sbyte*)*((int*)t + 3);

            sbyte* m_T0 = (sbyte*)*(int*)t;
            if (*((byte*)a + 4) != 0)
            {
                byte* p_T;
                // The CRC covers the uncompressed side: the input consumed when compressing, and
                // the output produced when decompressing.
                if (compress)
                    p_T = (byte*)*(int*)src_begin;
                else
                    p_T = (byte*)*(int*)dest_begin;

                // Example: compressing from X, zlib consumed 40 bytes and left next_in at X + 40.
                // So nSize is 40, the CRC covers bytes X to X + 39, and *src_begin becomes X + 40.
                if (compress)
                    nSize = (uint)(m_T0 - *(int*)src_begin);
                else
                    nSize = (uint)(f_T - *(int*)dest_begin);

                if (nSize > 0)
                {
                    // The running CRC at offset 12 continues across calls. Offset 8 keeps a copy
                    // that zlib_base_reset does not clear, so the last value can still be read after a
                    // reset.
                    nCRC = crc32(*((uint*)a + 3), p_T, nSize);
                    *((int*)a + 3) = (int)nCRC;
                    *((int*)a + 2) = (int)nCRC;
                }
            }

            *((int*)a + 4) = *((int*)t + 2);
            *((int*)a + 5) = *((int*)t + 5);

            *src_begin = m_T0;
            *dest_begin = f_T;
        }

        /// <summary>
        /// Returns zlib's return code unchanged. The pointers set by zlib_base_before are used, and
        /// zlib_base_after must follow to advance the caller.
        /// </summary>
        public static unsafe int zlib_base_deflate(boost.iostreams.detail.zlib_base* a, int flush)
        {
            return deflate((z_stream_s*)*(int*)a, flush);
        }

        public static unsafe int zlib_base_inflate(boost.iostreams.detail.zlib_base* a, int flush)
        {
            return inflate((z_stream_s*)*(int*)a, flush);
        }

        /// <summary>
        /// With realloc true, the stream is reset so it can run again. With false, it is ended,
        /// which releases zlib's internal state but not the 56-byte block; zlib_base_destroy frees
        /// that. In both cases the running CRC restarts at zero.
        /// </summary>
        public static unsafe void zlib_base_reset(boost.iostreams.detail.zlib_base* a, [MarshalAs(UnmanagedType.U1)] bool compress, [MarshalAs(UnmanagedType.U1)] bool realloc)
        {
            z_stream_s* t = (z_stream_s*)*(int*)a;
            if (realloc)
            {
                if (compress)
                    deflateReset(t);
                else
                    inflateReset(t);
            }
            else
            {
                if (compress)
                    deflateEnd(t);
                else
                    inflateEnd(t);
            }
            *((int*)a + 3) = 0;
        }

        /// <summary>
        /// The word at offset 0 is passed to bze only when it is non-zero. caa, cau and ceh do the
        /// same with the word at offset 4.
        /// </summary>
        public static unsafe void bzg(boost.detail.shared_count* a)
        {
            if (*(int*)a != 0)
                bze(*(int*)a);
        }

        public static void bzh()
        {

        }

        public static void bzi()
        {

        }

        public static void bzj()
        {

        }

        public static void bzk()
        {

        }

        public static void bzp()
        {

        }

        public static void bzq()
        {

        }

        public static void bzr()
        {

        }

        public static void bzs()
        {

        }

        public static void bzt()
        {

        }

        public static void bzu()
        {

        }

        public static void bzv()
        {

        }

        public static void bzw()
        {

        }

        public static void bzx()
        {

        }


        public static unsafe void caa(boost.iostreams.ka* a)
        {
            if (*(int*)((byte*)a + 4) != 0)
                bze(*(int*)((byte*)a + 4));
        }

        public static unsafe CZlibCompress* cac(CZlibCompress* a)
        {
            return a;
        }

        public static unsafe void cad(CZlibCompress* a)
        {

        }

        public static unsafe void caf(boost.iostreams.detail.kf* a)
        {

        }

        public static unsafe void cau(boost.iostreams.kr* a)
        {
            if (*(int*)((byte*)a + 4) != 0)
                bze(*(int*)((byte*)a + 4));
        }

        public static unsafe void caw(boost.iostreams.detail.kg.sentry* a)
        {
            cbb(*(int*)a);
        }

        public static unsafe void cay(boost.iostreams.detail.ku* a, boost.iostreams.detail.ku* A_0)
        {

        }

        /// <summary>
        /// Passes the pointer stored at offset 0 to bkm with 1 and 12.
        /// </summary>
        public static unsafe void cbi(std.ky* a)
        {
            std.kw* s = (std.kw*)*(int*)a;
            bkm(s, 1u, 12u);
        }

        public static void cbl()
        {

        }

        public static int cbq(int c)
        {
            return c;
        }

        public static unsafe boost.iostreams.ka* cbm(boost.iostreams.ka* a, boost.iostreams.zlib_params* p, int buffer_size)
        {
            cby((boost.iostreams.kd*)a, buffer_size, p);
            return a;
        }

        public static unsafe boost.iostreams.ka* cbt(boost.iostreams.ka* t, void* __unnamed001)
        {
            return t;
        }

        public static unsafe boost.iostreams.kb* cbu(boost.iostreams.kb* t, void* __unnamed001)
        {
            return t;
        }

        public static unsafe boost.iostreams.detail.iz* cbz(boost.iostreams.detail.iz* a, boost.iv* t)
        {
            *(int*)a = (int)t;

            return a;
        }

        public static unsafe boost.iostreams.detail.iy* cca(boost.iostreams.detail.iy* a, boost.iu* t)
        {
            *(int*)a = (int)t;

            return a;
        }

        /// <summary>
        /// Uses the layout cek fills: a buffer pointer at offset 0 and a length at offset 8. They
        /// go to bkm only when the pointer is set. ccm and cdq follow the same pattern.
        /// </summary>
        public static unsafe void ccd(boost.iostreams.detail.lb* a)
        {
            if (*(int*)a != 0)
            {
                uint length = (uint)*((int*)a + 2);
                sbyte* s = (sbyte*)*(int*)a;
                bkm(s, length, 1u);
            }
        }

        public static unsafe void* ccf(boost.detail.lc* a, type_info* A_0)
        {
            return null;
        }

        public static unsafe void* cce(boost.detail.lc* a)
        {
            return null;
        }

        /// <summary>
        /// The pointer at offset 12 goes to chain_impl_delete, which accepts null.
        /// </summary>
        public static unsafe void ccg(boost.detail.lc* a)
        {
            chain_impl_delete((boost.iostreams.detail.jf.chain_impl*)*(int*)((byte*)a + 12));
        }

        public static unsafe boost.iostreams.detail.lb* ccj(boost.iostreams.detail.lb* a, int buffer_size)
        {
            cek((boost.iostreams.detail.le*)a, buffer_size);

            return a;
        }

        public static unsafe void ccm(boost.iostreams.detail.le* a)
        {
            if (*(int*)a != 0)
            {
                uint length = (uint)*((int*)a + 2);
                sbyte* s = (sbyte*)*(int*)a;
                bkm(s, length, 1u);
            }
        }

        public static unsafe boost.iostreams.detail.kz* ccq(boost.iostreams.detail.kz* t, void* __unnamed001)
        {
            return t;
        }

        /// <summary>
        /// A null pointer does nothing. Otherwise cdh runs on the object before its 48-byte block
        /// is freed.
        /// </summary>
        public static unsafe void chain_impl_delete(boost.iostreams.detail.jf.chain_impl* x)
        {
            if (x != null)
            {
                cdh(x);
                delete(x, 48u);
            }
        }

        /// <summary>
        /// Returns the address of the member at offset 60, not its contents. ccz uses offset 64,
        /// and cdd and cdz use offset 60.
        /// </summary>
        public static unsafe void* ccv(boost.iostreams.detail.li* a)
        {
            return (byte*)a + 60;
        }

        public static unsafe void* ccz(boost.iostreams.detail.ll* a)
        {
            return (byte*)a + 64;
        }

        public static unsafe void* cdd(boost.iostreams.detail.lo* a)
        {
            return (byte*)a + 60;
        }

        public static unsafe std.jh* cdi(std.kv* a, std.jh* b)
        {
            *(int*)b = *(int*)a;
            return b;
        }

        public static unsafe void cdp(boost.iostreams.detail.ku* a)
        {
            czi((std.es*)a);
        }

        public static unsafe void cdq(boost.iostreams.detail.lr* a)
        {
            if (*(int*)a != 0)
            {
                uint length = (uint)*((int*)a + 2);
                sbyte* s = (sbyte*)*(int*)a;
                bkm(s, length, 1u);
            }
        }

        public static unsafe void cdr(boost.iostreams.detail.ls* a)
        {
            if (*((byte*)a + 4) != 0)
                *((sbyte*)a + 4) = 0;
        }

        /// <summary>
        /// The flag at offset 136 guards the call to cab and is then cleared, so a repeated call
        /// does nothing.
        /// </summary>
        public static unsafe void cdt(boost.iostreams.detail.lt* a)
        {
            if (*((byte*)a + 136) != 0)
            {
                cab((boost.iostreams.kb*)a);
                *((sbyte*)a + 136) = 0;
            }
        }

        /// <summary>
        /// Same guard pattern: bze runs on a non-zero word at offset 4 only while the flag at
        /// offset 8 is set, and then the flag is cleared.
        /// </summary>
        public static unsafe void cdv(boost.iostreams.detail.lu* a)
        {
            if (*((byte*)a + 8) != 0)
            {
                if (*(int*)((byte*)a + 4) != 0)
                    bze(*(int*)((byte*)a + 4));

                *((sbyte*)a + 8) = 0;
            }
        }

        public static unsafe void* cdz(boost.iostreams.detail.lw* a)
        {
            return (byte*)a + 60;
        }

        public static unsafe void ceg(boost.iostreams.detail.ma* a)
        {
            cab((boost.iostreams.kb*)a);
        }

        public static unsafe void ceh(boost.iostreams.detail.mb* a)
        {
            if (*(int*)((byte*)a + 4) != 0)
                bze(*(int*)((byte*)a + 4));
        }

        public static unsafe void cei(boost.iostreams.detail.mc* a)
        {
            if (*((byte*)a + 1) != 0)
                *((sbyte*)a + 1) = 0;
        }

        /// <summary>
        /// Stores the bkl result at offset 0 and buffer_size as a 64-bit value at offset 8. ccm and
        /// cff read the low 32 bits of that value as the length.
        /// </summary>
        public static unsafe boost.iostreams.detail.le* cek(boost.iostreams.detail.le* a, int buffer_size)
        {
            *(int*)a = (int)bkl((uint)buffer_size, 1u, true);
            *(long*)((byte*)a + 8) = buffer_size;

            return a;
        }

        /// <summary>
        /// cji runs on t, and the result is 128 whatever cji does.
        /// </summary>
        public static unsafe long ceo(boost.iostreams.ka* t)
        {
            cji(t);
            return 128;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool ces(boost.iostreams.detail.lo* a)
        {
            // Tests the bit with value 4 in the flags word at offset 104, which is the bit cet
            // writes.
            return (*(int*)((byte*)a + 104) & 4) != 0;
        }

        public static unsafe void cet(boost.iostreams.detail.lo* a, [MarshalAs(UnmanagedType.U1)] bool close)
        {
            int nCloser;
            if (close)
                nCloser = 4;
            else
                nCloser = 0;

            *(int*)((byte*)a + 104) = (*(int*)((byte*)a + 104) & -5) | nCloser;
        }

        public static unsafe std.ek* cez(boost.iostreams.detail.lo* a, std.ek* b, long off, int way, int which)
        {
            civ(a, b, off, way, which);
            return b;
        }

        /// <summary>
        /// The pointer stored at offset 72 is the one cfd later passes to ckw.
        /// </summary>
        public static unsafe void cfc(boost.iostreams.detail.lo* a, boost.iostreams.detail.ku* next)
        {
            *(int*)((byte*)a + 72) = (int)next;
        }

        /// <summary>
        /// Only m equal to 1 does anything: czc receives three nulls, and then ckw receives the
        /// member at offset 60, the next pointer from offset 72, and m.
        /// </summary>
        public static unsafe void cfd(boost.iostreams.detail.lo* a, int m)
        {
            if (m == 1)
            {
                czc((std.es*)a, null, null, null);
            }
            if (m == 1)
            {
                ckw((boost.iostreams.ka*)((byte*)a + 60), (boost.iostreams.detail.ku*)*(int*)((byte*)a + 72), m);
            }
        }

        public static unsafe void cfe(boost.iostreams.detail.lo* a)
        {
            // The buffer at offset 80 has the layout cek fills, and its start pointer is passed to
            // czc for all three positions.
            sbyte* start = (sbyte*)*(int*)((byte*)a + 80);
            czc((std.es*)a, start, start, start);
        }

        public static unsafe void cff(boost.iostreams.detail.lo* a)
        {
            // When the bit with value 2 at offset 104 is set, cza gets the buffer start and start
            // plus the length stored 8 bytes further on. For a buffer at P of 4096 bytes that is P
            // to P + 4096. Otherwise cza gets two nulls.
            if ((*(int*)((byte*)a + 104) & 2) != 0)
            {
                boost.iostreams.detail.le* le = (boost.iostreams.detail.le*)((byte*)a + 80);
                cza((std.es*)a, (sbyte*)*(int*)((byte*)a + 80), (sbyte*)(*(int*)le + *((int*)le + 2)));
            }
            else
            {
                cza((std.es*)a, null, null);
            }
        }
    }
}
