// Placeholder: the game's own Post shader is not in the repository. This file declares
// the name that Gfx.Init looks up and the properties set by LowRes,
// with a plain pass.
Shader "Selvovio/Post"
{
    Properties
    {
        _MainTex ("Low-res frame", 2D) = "white" {}
        _Brightness ("Brightness", Float) = 1
        _Glitch ("Glitch", Float) = 0
        _Vignette ("Vignette", Float) = 0
    }
    SubShader
    {
        ZWrite Off
        ZTest Always
        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #pragma multi_compile_instancing
            #include "UnityCG.cginc"
            sampler2D _MainTex;
            float4 _MainTex_ST;
            float _Brightness;
            struct v2f { float4 pos : SV_POSITION; float2 uv : TEXCOORD0; fixed4 color : COLOR; };
            v2f vert(appdata_full v)
            {
                v2f o;
                o.pos = UnityObjectToClipPos(v.vertex);
                o.uv = TRANSFORM_TEX(v.texcoord, _MainTex);
                o.color = v.color;
                return o;
            }
            fixed4 frag(v2f i) : SV_Target
            {
                return tex2D(_MainTex, i.uv) * _Brightness;
            }
            ENDCG
        }
    }
}
