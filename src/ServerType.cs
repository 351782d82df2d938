namespace PRIRAVIO.Lineage1
{
    // 사용하고자 하는 서버의 타입을 지정하기 위한 enumeration 
    public enum ServerType
    {
        DEV_ALPHA,      // 개발 알파
        DEV_BETA,       // 개발 베타
        SANDBOX_BETA,   // 샌드박스 베타, 두명의 개발자들이 공통으로 작업하는 개발서버 목적
        RC,             // 릴리즈 후보 서버
        RC_TEST,        // RC 서버 테스팅
        CLONE,          // 클론 서버
        TEST,           // 라이브 서버와 연결되지 않는 테스트 서버
        LIVE_KOREA,     // 한국 라이브 서버
        LIVE_JAPAN,     // 일본 라이브 서버
        LIVE_TAIWAN     // 대만 라이브 서버
    };
}
